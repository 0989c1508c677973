/*
 * Hosts a local HTML client in a WebView2 control that starts hidden, and connects it to the
 * desktop app through the callbacks passed to the constructor. The page sends small JSON messages
 * that name an action; Message checks each one against a fixed set of values before it invokes a
 * callback. Render stores the latest desktop state, and Push turns that state into a sync script
 * call on the page. Push sends nothing until the page has sent Ready, and it skips JSON that is
 * identical to the last JSON sent. Real server IDs never reach the page: they are replaced by
 * SHA-256 hex tokens, and tokens maps those tokens back to the IDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace VpnClient
{
  internal sealed partial class OriginalDesignHost : IDisposable
  {
    private const string Host = "garvebex-ui.invalid";
    private const string Page = "https://garvebex-ui.invalid/VelroVia-client.html";

    private readonly Action<GarvebexDesktopAction> action;
    private readonly Action<string> select;
    private readonly Action ready;
    private readonly Action fallback;
    private readonly Action<bool> setLightCaption;
    private readonly Action<bool> setServerScreen;
    private readonly WebView2CompositionControl view = new() { Visibility = Visibility.Hidden };
    /// <summary>
    /// Maps each token sent to the page back to its server ID. It is rebuilt whenever a different
    /// server list instance arrives, so SelectServer accepts only tokens from the newest list.
    /// </summary>
    private Dictionary<string, string> tokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Row objects for the current server list, reused by every push while the list reference stays
    /// the same.
    /// </summary>
    private object[] rows = Array.Empty<object>();
    private GarvebexDesktopState? state;
    private IReadOnlyList<GarvebexDesktopServer>? lastServers;
    /// <summary>
    /// Cleared on Ready and on a failed script call, so the next Push sends the state even when it
    /// is unchanged.
    /// </summary>
    private string? lastJson;
    private bool started;
    /// <summary>
    /// Set by the page's Ready message and cleared when the browser process fails; Push and
    /// SetPresented do nothing while it is false.
    /// </summary>
    private bool connected;
    private bool disposed;

    public FrameworkElement Element => view;

    public OriginalDesignHost(Action<GarvebexDesktopAction> action, Action<string> select, Action ready, Action fallback, Action<bool> setLightCaption, Action<bool> setServerScreen)
    {
      this.action = action;
      this.select = select;
      this.ready = ready;
      this.fallback = fallback;
      this.setLightCaption = setLightCaption;
      this.setServerScreen = setServerScreen;
      view.Loaded += Loaded;
    }

    public void SetPresented(bool presented)
    {
      if (disposed || !connected) return;
      view.Visibility = presented ? Visibility.Visible : Visibility.Hidden;
      // Each time the view is shown, the current WebView2 process IDs are passed to ProcessTuning
      // again.
      if (presented) ProcessTuning.ApplyToProcesses(ProcessIds());
    }

    /// <summary>
    /// Returns the browser process ID together with every process the environment reports, with
    /// duplicates removed by the set. A disposed or uninitialized view, or any exception, gives an
    /// empty array.
    /// </summary>
    public int[] ProcessIds()
    {
      try
      {
        CoreWebView2 core = view.CoreWebView2;
        if (disposed || core is null) return Array.Empty<int>();
        HashSet<int> ids = new() { (int)core.BrowserProcessId };
        foreach (CoreWebView2ProcessInfo info in core.Environment.GetProcessInfos())
          ids.Add(info.ProcessId);
        return ids.ToArray();
      }
      catch
      {
        return Array.Empty<int>();
      }
    }

    private void Message(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
      // Only messages from the exact page URL are handled, and JSON longer than 1024 characters is
      // dropped before it is parsed.
      if (e.Source != Page || e.WebMessageAsJson.Length > 1024) return;
      try
      {
        using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("action", out JsonElement actionElement) || actionElement.ValueKind != JsonValueKind.String) return;
        string? name = actionElement.GetString();
        switch (name)
        {
          case "Ready":
            connected = true;
            lastJson = null;
            Push();
            view.Visibility = Visibility.Visible;
            ready();
            break;
          case "SelectServer":
            // The id has to be a token from the current list, so select only ever receives a real
            // server ID; an unknown token is ignored.
            if (root.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.String && tokens.TryGetValue(id.GetString()!, out string? serverId))
              select(serverId);
            break;
          case "Screen":
            if (root.TryGetProperty("id", out JsonElement screen) && screen.ValueKind == JsonValueKind.String && screen.GetString() is "home" or "servers")
              setServerScreen(screen.GetString() == "servers");
            break;
          case "Theme":
            // "music" is accepted but, like "dark", gives a non-light caption.
            if (root.TryGetProperty("id", out JsonElement theme) && theme.ValueKind == JsonValueKind.String && theme.GetString() is "light" or "dark" or "music")
              setLightCaption(theme.GetString() == "light");
            break;
          default:
            // Enum.TryParse also accepts numeric strings such as "1" and comma-separated names.
            // Requiring name to equal parsed.ToString() rejects both forms.
            if (Enum.TryParse(name, out GarvebexDesktopAction parsed) && Enum.IsDefined(parsed) && name == parsed.ToString())
              action(parsed);
            break;
        }
      }
      catch (JsonException) { }
    }

    public void Render(GarvebexDesktopState value)
    {
      state = value;
      Push();
    }

    private async void Push()
    {
      if (!connected || disposed || state is null) return;
      // The comparison is by reference, so rows and tokens are rebuilt only when a different list
      // instance is passed in.
      if (!ReferenceEquals(lastServers, state.Servers))
      {
        lastServers = state.Servers;
        tokens = state.Servers.ToDictionary(server => Token(server.Id), server => server.Id, StringComparer.Ordinal);
        IReadOnlyDictionary<string, GarvebexServerPalettes.Palette> palettes = GarvebexServerPalettes.Assign(state.Servers.Select(server => server.Id));
        rows = state.Servers.Select(server =>
        {
          GarvebexServerPalettes.Palette palette = palettes[server.Id];
          return (object)new
          {
            id = Token(server.Id),
            name = server.Name,
            city = server.City,
            ping = server.Ping,
            country = server.Country ?? CardArt.DetectCountry(server.Name),
            wave = Color(palette.Wave),
            glint = Color(palette.Glint)
          };
        }).ToArray();
      }
      // Any phase other than Connecting or Online is sent as "idle". In the same way, protocol
      // falls back to "vless" and route falls back to "all".
      string phase = state.Phase switch
      {
        GarvebexDesktopPhase.Connecting => "connecting",
        GarvebexDesktopPhase.Online => "online",
        _ => "idle"
      };
      string protocol = state.Protocol switch
      {
        GarvebexDesktopAction.Awg => "awg",
        GarvebexDesktopAction.TelegramProxy => "telegram",
        _ => "vless"
      };
      string route = state.Route == GarvebexDesktopAction.SelectedApps ? "selected" : "all";
      string? selected = state.SelectedServerId;
      string json = JsonSerializer.Serialize(new
      {
        phase,
        protocol,
        route,
        selected = selected != null ? Token(selected) : null,
        servers = rows,
        ip = state.Ip,
        download = state.Download,
        upload = state.Upload,
        apps = state.AppCount,
        subscription = state.HasSubscription,
        hint = state.Hint
      });
      // Two Render calls with identical values produce only one script call.
      if (json == lastJson) return;
      lastJson = json;
      try
      {
        // The ?. operator makes the call do nothing if the page has not defined garvebexClient.
        await view.ExecuteScriptAsync("window.garvebexClient?.sync(" + json + ")");
      }
      catch (InvalidOperationException)
      {
        // Resetting lastJson means the same state is sent again on the next Push instead of being
        // treated as already delivered.
        lastJson = null;
      }
      catch (COMException)
      {
        lastJson = null;
      }
    }

    /// <summary>
    /// Produces 64 uppercase hex characters from the UTF-8 bytes of the ID, and the same ID always
    /// gives the same token.
    /// </summary>
    private static string Token(string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)));

    /// <summary>
    /// Formats the colour as lowercase #rrggbb and drops alpha; for example, R=52, G=211, B=153
    /// gives #34d399.
    /// </summary>
    private static string Color(System.Windows.Media.Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";

    public void Dispose()
    {
      if (disposed) return;
      // The flag is set before the view is disposed, so Push, SetPresented and Retune stop
      // touching it.
      disposed = true;
      view.Dispose();
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
      ProcessTuning.ApplyToProcesses(ProcessIds());
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
      // After a crash nothing more is pushed until a new Ready message arrives, and the fallback
      // callback takes over.
      connected = false;
      view.Visibility = Visibility.Hidden;
      fallback();
    }

    private static void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
      // Every navigation except to the exact page URL is cancelled, including links followed from
      // within the page.
      args.Cancel = args.Uri != Page;
    }

    private static void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
      // Marking the request handled without supplying a window suppresses pop-ups.
      args.Handled = true;
    }

    private static void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs args)
    {
      args.Cancel = true;
    }

    private void Retune(DispatcherTimer retune)
    {
      // The timer stops itself on its first tick after disposal.
      if (disposed)
      {
        retune.Stop();
        return;
      }
      ProcessTuning.ApplyToProcesses(ProcessIds());
    }

    private static void FilterResource(CoreWebView2Environment environment, CoreWebView2WebResourceRequestedEventArgs args)
    {
      // A request passes only if it is an absolute https URL to Host on the default port with one
      // of three paths. Anything else, such as the same host on port 8443, gets an empty 403
      // response.
      bool blocked = !Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.Host != Host || !uri.IsDefaultPort;
      if (!blocked)
        blocked = uri!.AbsolutePath is not ("/VelroVia-client.html" or "/client-bridge.js" or "/client-theme.css");
      if (blocked)
        args.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Forbidden", "");
    }
  }
}
