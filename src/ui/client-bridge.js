"use strict";
(() => {
  const THEMES = ["dark", "light", "music"];
  const ICONS = { dark: "☾", light: "☀", music: "♪" };
  const LABELS = { idle: "Подключить", connecting: "Подключение…", online: "Отключить" };
  const STATUS = { idle: "Не подключено", connecting: "Подключение…", online: "Подключено" };
  const root = document.documentElement;
  const $ = id => document.getElementById(id);

  const post = message => {
    const webview = window.chrome?.webview;
    if (webview) webview.postMessage(message);
  };

  let theme = "dark";
  try {
    const saved = localStorage.getItem("theme");
    if (THEMES.includes(saved)) theme = saved;
  } catch { /* storage unavailable */ }
  // Set before the body is parsed so the first paint already uses the restored theme.
  root.dataset.theme = theme;

  function setTheme(next) {
    theme = next;
    root.dataset.theme = next;
    $("theme").textContent = ICONS[next];
    try { localStorage.setItem("theme", next); } catch { /* storage unavailable */ }
    post({ action: "Theme", id: next });
  }

  function show(screen) {
    $("home").hidden = screen !== "home";
    $("servers").hidden = screen !== "servers";
    if (screen === "servers") document.querySelector(".row.sel")?.scrollIntoView({ block: "nearest" });
    post({ action: "Screen", id: screen });
  }

  function flag(code) {
    if (code === "auto") return "⚡";
    if (typeof code !== "string" || !/^[A-Za-z]{2}$/.test(code)) return "🌐";
    // Regional indicator letters: "D" + "E" gives the German flag.
    return String.fromCodePoint(...[...code.toUpperCase()].map(c => 0x1F1A5 + c.charCodeAt(0)));
  }

  const text = value => (value == null ? "" : String(value));
  const color = value => (typeof value === "string" && /^#[0-9a-f]{6}$/i.test(value) ? value : "#808080");

  function span(className, value) {
    const el = document.createElement("span");
    el.className = className;
    el.textContent = text(value);
    return el;
  }

  function renderList(servers, selected) {
    const list = $("list");
    list.replaceChildren();
    for (const server of servers) {
      const row = document.createElement("button");
      row.className = "row" + (server.id === selected ? " sel" : "");
      row.dataset.server = text(server.id);
      row.style.setProperty("--wave", color(server.wave));
      row.style.setProperty("--glint", color(server.glint));
      const names = span("grow", "");
      names.append(span("name", server.name), span("city", server.city));
      row.append(span("flag", flag(server.country)), names, span("ping", server.ping));
      const item = document.createElement("li");
      item.append(row);
      list.append(item);
    }
    if (!servers.length) {
      const empty = document.createElement("li");
      empty.className = "empty";
      empty.textContent = "Серверов пока нет";
      list.append(empty);
    }
  }

  function press(group, value) {
    for (const tab of document.querySelectorAll(`[data-group="${group}"] button`))
      tab.setAttribute("aria-pressed", String(tab.dataset.value === value));
  }

  function speed(id, arrow, value) {
    $(id).hidden = value == null;
    $(id).textContent = value == null ? "" : `${arrow} ${value} Мбит/с`;
  }

  function sync(state) {
    if (!state || typeof state !== "object") return;
    const phase = LABELS[state.phase] ? state.phase : "idle";
    root.dataset.phase = phase;
    // Telegram proxies open in Telegram rather than connect.
    $("connect").textContent = phase === "idle" && state.protocol === "telegram" ? "Открыть в Telegram" : LABELS[phase];
    $("status").textContent = STATUS[phase];
    press("protocol", state.protocol);
    press("route", state.route);
    const servers = (Array.isArray(state.servers) ? state.servers : []).filter(s => s && typeof s === "object");
    renderList(servers, state.selected);
    const current = servers.find(s => s.id === state.selected);
    $("current-flag").textContent = current ? flag(current.country) : "🌐";
    $("current-name").textContent = current ? text(current.name) : "Сервер не выбран";
    $("ip").textContent = state.ip == null ? "—" : text(state.ip);
    speed("down", "↓", state.download);
    speed("up", "↑", state.upload);
    $("apps").textContent = `Приложения (${Number(state.apps) || 0})`;
    for (const button of document.querySelectorAll(".sub")) button.hidden = !state.subscription;
    $("hint").textContent = text(state.hint);
    $("hint").hidden = !state.hint;
  }

  window.garvebexClient = { sync };

  document.addEventListener("DOMContentLoaded", () => {
    $("theme").textContent = ICONS[theme];
    document.addEventListener("click", event => {
      const button = event.target.closest("button");
      if (!button) return;
      if (button.dataset.action) post({ action: button.dataset.action });
      else if (button.dataset.screen) show(button.dataset.screen);
      else if (button.dataset.server) {
        post({ action: "SelectServer", id: button.dataset.server });
        show("home");
      } else if (button.id === "theme") setTheme(THEMES[(THEMES.indexOf(theme) + 1) % THEMES.length]);
    });
    post({ action: "Ready" });
    post({ action: "Theme", id: theme });
  });
})();
