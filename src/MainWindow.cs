/*
 * Runs the main window of a Windows VPN client. It loads settings, exclusions, stored AmneziaWG
 * profiles and subscription servers, and shows them in one ServerList whose source switches
 * between the VLESS, AmneziaWG, combined and Telegram collections. A connection goes through
 * SingBoxRunner with an Xray config, or through AmneziaWgBackend. _connected, _busy, _switching
 * and _connectedItem are changed together by ConnectAsync, SwitchAsync and Disconnect, which call
 * SetState and SyncDesktop so the desktop view follows. An Auto entry kept at the top of the list
 * resolves to the best candidate through AutoPicker at connect time. Settings are written by
 * atomic file replace after each user change, and several callers roll memory back when that write
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VpnClient;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Fills the network sheet from the saved settings. The Clear choice (index 3) never comes back
    /// on opening, because Clear is stored as Unchanged and so maps to index 0.
    /// </summary>
    private void OpenNetworkSettings()
    {
        CloseSheets();
        ProxyModeChoice.SelectedIndex = _settings.SystemProxy switch
        {
            SystemProxyMode.Set => 1, SystemProxyMode.Pac => 2, _ => 0,
        };
        // A saved DNS missing from VpnDnsServers gives IndexOf -1, which is clamped to the first
        // choice.
        VpnDnsChoice.SelectedIndex = Math.Max(0, Array.IndexOf(VpnDnsServers, _settings.VpnDns));
        DirectDnsBox.Text = _settings.DirectDns;
        UseTunChoice.IsChecked = _settings.UseTun;
        // The hint depends on state only; saving itself is refused while connected or busy.
        NetworkHint.Text = (_connected || _busy) ? "Отключите VPN, чтобы применить изменения." : "Прокси и DNS применяются со следующим подключением Xray.";
        NetworkSheet.Visibility = System.Windows.Visibility.Visible;
    }

    private void SaveNetworkSettings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_connected || _busy) { NetworkHint.Text = "Отключите VPN, чтобы применить изменения."; return; }
        string directDns = DirectDnsBox.Text.Trim();
        if (!System.Net.IPAddress.TryParse(directDns, out var directAddress) || directAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || directDns != directAddress.ToString() || System.Net.IPAddress.IsLoopback(directAddress) || directAddress.Equals(System.Net.IPAddress.Any))
        {
            NetworkHint.Text = "Укажите IPv4-адрес DNS для прямых запросов.";
            return;
        }
        // Index 0 and any unexpected index mean Unchanged.
        var proxyMode = ProxyModeChoice.SelectedIndex switch
        {
            1 => SystemProxyMode.Set, 2 => SystemProxyMode.Pac, 3 => SystemProxyMode.Clear, _ => SystemProxyMode.Unchanged,
        };
        bool useTun = UseTunChoice.IsChecked == true;
        // Without TUN, traffic reaches the tunnel only through a system proxy, so Set or Pac is
        // required.
        if (!useTun && proxyMode is not (SystemProxyMode.Set or SystemProxyMode.Pac))
        {
            NetworkHint.Text = "Для подключения без TUN выберите системный прокси или PAC.";
            return;
        }
        // Clear changes the Windows proxy at once, so it asks first. Any answer but Yes returns
        // before anything is saved.
        if (proxyMode == SystemProxyMode.Clear && System.Windows.MessageBox.Show(this,
            "Отключить ручной прокси, PAC и автообнаружение прокси в Windows?", "Системный прокси",
            System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes) return;

        // Old values are kept so that a failed write can put memory back in step with the file.
        var previous = (_settings.SystemProxy, _settings.VpnDns, _settings.DirectDns, _settings.UseTun);
        // Clear is a one-time action, not a mode. It is stored as Unchanged, so later connections
        // leave the system proxy alone.
        _settings.SystemProxy = proxyMode == SystemProxyMode.Clear ? SystemProxyMode.Unchanged : proxyMode;
        // SelectedIndex -1 falls back to the first DNS choice.
        _settings.VpnDns = VpnDnsServers[Math.Max(0, VpnDnsChoice.SelectedIndex)];
        _settings.DirectDns = directAddress.ToString();
        _settings.UseTun = useTun;
        // On a failed write all four values are restored, and nothing is applied to Windows.
        if (!SaveSettings())
        {
            (_settings.SystemProxy, _settings.VpnDns, _settings.DirectDns, _settings.UseTun) = previous;
            NetworkHint.Text = "Не удалось сохранить настройки.";
            return;
        }
        try
        {
            // The settings are already saved, so if Clear throws only the hint reports it.
            if (proxyMode == SystemProxyMode.Clear) _systemProxy.Clear();
            // After a clear the combo shows index 0, matching the stored Unchanged.
            ProxyModeChoice.SelectedIndex = proxyMode == SystemProxyMode.Clear ? 0 : ProxyModeChoice.SelectedIndex;
            NetworkHint.Text = proxyMode == SystemProxyMode.Clear
                ? "Системный прокси Windows очищен." : "Сохранено. Настройки применятся со следующим подключением Xray.";
        }
        catch (Exception ex) { NetworkHint.Text = "Windows не применила настройки прокси: " + ex.Message; }
    }

    private void RestoreSystemProxy()
    {
        // Failures only go to the trace with the exception type name, so startup, shutdown,
        // disconnect and connect-failure cleanup all carry on.
        try { _systemProxy.Restore(); }
        catch (Exception ex)
        {
            Trace.TraceWarning("VelroVia could not restore the previous system proxy: {0}", ex.GetType().Name);
        }
    }

    /// <summary>The desktop panels are flat gradient glass: a diagonal brush between two tones.</summary>
    private static System.Windows.Media.Brush Gradient(string from, string to) =>
        new System.Windows.Media.LinearGradientBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(from),
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(to), 45);

    /// <summary>
    /// Windows can keep a proxy set after the session that set it has exited.
    /// A fresh session must not inherit that stale proxy.
    /// </summary>
    private readonly SystemProxy _systemProxy =
        new(Path.Combine(AppDataDir, "system-proxy-session.json"));
    /// <summary>
    /// Backends: SingBoxRunner runs the proxy pair for VLESS servers, and AmneziaWgBackend runs
    /// AmneziaWG tunnels.
    /// </summary>
    private readonly SingBoxRunner _runner = new();
    private readonly AmneziaWgBackend _awg = new();

    /// <summary>
    /// Backing lists for the VLESS, AmneziaWG and Telegram tabs. _all is rebuilt from the first two
    /// whenever the combined tab is shown.
    /// </summary>
    private readonly ObservableCollection<IServerItem> _vless = new();
    private readonly ObservableCollection<IServerItem> _awgProfiles = new();
    private readonly ObservableCollection<IServerItem> _tg = new();
    /// <summary>
    /// Replaced as a whole by their loaders, so these fields are not readonly.
    /// </summary>
    private ExclusionList _exclusions = new();
    private AppSettings _settings = new();
    private AppConfig _config = new();

    /// <summary>"Авто" — one entry in a real list, not a second way to pick.</summary>
    private readonly AutoServerItem _autoItem = new();
    /// <summary>
    /// Idle, busy and connected button brushes, put on ConnectButton.Tag by SetState.
    /// </summary>
    private readonly System.Windows.Media.Brush _idleBrush = Gradient("#8B5CF6", "#3B82F6");
    private readonly System.Windows.Media.Brush _busyBrush = Gradient("#F59E0B", "#EF4444");
    private readonly System.Windows.Media.Brush _onBrush = Gradient("#10B981", "#06B6D4");
    /// <summary>
    /// Marks which entries of _awgProfiles came from subscriptions, so a reload removes those and
    /// keeps the profiles loaded from files.
    /// </summary>
    private readonly List<AwgProfile> _awgFromSubs = new();
    private readonly ObservableCollection<IServerItem> _all = new();
    /// <summary>
    /// Guards SwitchAsync against re-entry and keeps the selection handler from starting another
    /// switch during one.
    /// </summary>
    private bool _switching;
    /// <summary>
    /// Subscription info keyed by normalized source. _failedSources holds the sources that threw,
    /// had no servers or were expired in the last reload.
    /// </summary>
    private readonly Dictionary<string, SubscriptionInfo> _subInfo = new();
    /// <summary>
    /// Minimum gap between automatic ping passes; manual passes ignore it.
    /// </summary>
    private static readonly TimeSpan AutoRecheck = TimeSpan.FromMinutes(5);
    private readonly HashSet<string> _failedSources = new();
    private bool _panelOpen = true;   // для раскрытия по полоске
    /// <summary>
    /// Measured height of the open panel content, refreshed on every grab of the handle.
    /// </summary>
    private double _fullHeight;
    /// <summary>
    /// Manifest shown in the update sheet. _downloadedInstaller is set once the download finishes,
    /// and the next click on the sheet then installs.
    /// </summary>
    private UpdateInfo? _pendingUpdate;
    /// <summary>
    /// Set by Later. Automatic checks then stay quiet unless the update is mandatory.
    /// </summary>
    private bool _updateDismissed;
    private CancellationTokenSource? _updateCts;
    private string? _downloadedInstaller;
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>
    /// Without this flag, closing the window only hides it to the tray.
    /// </summary>
    private bool _reallyExit;
    /// <summary>
    /// Cancels a running ping pass when a new pass or an Auto connect starts.
    /// </summary>
    private CancellationTokenSource? _pingCts;
    /// <summary>
    /// Stored source being replaced in the editor; null when the editor is closed.
    /// </summary>
    private string? _editingSource;
    private ImportRequest? _pendingImport;
    /// <summary>
    /// Server passed to ConnectAsync for the live session. For an Auto connect this is the resolved
    /// pick.
    /// </summary>
    private IServerItem? _connectedItem;
    private static readonly string[] VpnDnsServers = YandexDns.Choices;
    /// <summary>
    /// Roaming application data folder that holds settings, AmneziaWG configs, the proxy session
    /// file and auto.log.
    /// </summary>
    private static readonly string AppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VpnClient");
    private static readonly string SettingsPath = Path.Combine(AppDataDir, "settings.json");
    private static readonly string AwgStorePath = Path.Combine(AppDataDir, "awg-profiles");

    public MainWindow()
    {
        InitializeComponent();
        // A proxy left behind by an earlier session is restored before anything can connect.
        RestoreSystemProxy();
        ConnectButton.Tag = _idleBrush;
        _config = AppConfig.Load();

        // Скругление углов: окно и его секции (его не клипует WindowChrome).
        RootGrid.SizeChanged += (_, _) => UpdateClip();
        // Escape closes the regular sheets. The update and import sheets are not among them.
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) CloseSheets(); };
        // Order matters. Exclusions come first because UpdateAppsButtonText counts them, and
        // LoadSettings checks the mode and protocol tabs so that ApplyUi builds the list for the
        // restored tab.
        LoadExclusions();
        LoadSettings();
        LoadAwgProfiles();
        UpdateAppsButtonText();
        ApplyUi();

        // Runner events come off the UI thread and are marshalled with BeginInvoke. Log lines are
        // cut to 140 characters and are not shown for free servers.
        _runner.LogLine += line => Dispatcher.BeginInvoke(() =>
        {
            if (_hideDetails) return;
            HintText.Text = line.Length > 140 ? line[..140] : line;
        });
        // A backend exit only matters while connected. It is torn down like a normal disconnect,
        // and then the lost-connection status replaces the idle one.
        _runner.Died += message => Dispatcher.BeginInvoke(() =>
        {
            if (!_connected) return;
            Disconnect();
            StatusText.Text = "Соединение потеряно";
            HintText.Text = _hideDetails ? "Попробуйте подключиться ещё раз" : message;
        });

        InitTray();
        InitDesktop();
        VersionText.Text = "Garvebex Boost · версия " + AppVersionText();

        Closing += (s, e) =>
        {
            // Without _reallyExit the close is cancelled and the window hides. A real exit
            // disposes the tray, restores the proxy and stops both backends, ignoring AmneziaWG
            // errors.
            if (!_reallyExit) { e.Cancel = true; Hide(); return; }   // крестик прячет в трей
            _tray?.Dispose();
            RestoreSystemProxy();
            _runner.Dispose();
            try { _awg.Stop(); } catch { }
            try { AmneziaWgBackend.CleanupOrphans(); } catch { }
        };
        Loaded += async (_, _) =>
        {
            // A background start hides the window only when a tray icon exists to bring it back.
            if (Environment.GetCommandLineArgs().Contains("--background") && _tray != null)
                Hide();
            await ReloadServersAsync();
            // The update check waits 4 s after the list has loaded and is skipped for background
            // starts.
            if (!Environment.GetCommandLineArgs().Contains("--background"))
            {
                await Task.Delay(4000);
                await CheckForUpdateAsync(userAsked: false);
            }
        };
    }

    /// <summary>
    /// Clips RootGrid to a rounded rectangle of its current size and rounds the frame to match. It
    /// runs on every resize and state change, and a maximized window gets radius 0.
    /// </summary>
    private void UpdateClip()
    {
        double radius = WindowState == System.Windows.WindowState.Maximized ? 0 : CornerRadiusPx;
        RootGrid.Clip = new System.Windows.Media.RectangleGeometry(
            new System.Windows.Rect(0, 0, RootGrid.ActualWidth, RootGrid.ActualHeight), radius, radius);
        FrameBorder.CornerRadius = new System.Windows.CornerRadius(radius);
    }

    private void MinBtn_Click(object sender, System.Windows.RoutedEventArgs e) => WindowState = System.Windows.WindowState.Minimized;
    private void MaxBtn_Click(object sender, System.Windows.RoutedEventArgs e) => WindowState =
        WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
    private void CloseBtn_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // UpdatePresented runs first, so minimizing slows the desktop timer before the layout
        // changes.
        UpdatePresented();
        UpdateClip();
        // While maximized, the padding equals the system resize border thickness; otherwise it is
        // none.
        Padding = WindowState == System.Windows.WindowState.Maximized
            ? System.Windows.SystemParameters.WindowResizeBorderThickness
            : new System.Windows.Thickness(0);
        MaxBtn.Content = WindowState == System.Windows.WindowState.Maximized ? "❐" : "▢";
    }

    // ---------------------------------------------------------------------
    // Исключения: домены в прямом доступе (правки пользователя поверх списка).
    // ---------------------------------------------------------------------
    private void LoadExclusions()
    {
        // A missing file keeps the empty list, and an unreadable or invalid file gives a fresh
        // empty one.
        try
        {
            // рабочая копия списка; если её нет — список остаётся пустым
            var working = Path.Combine(SingBoxRunner.DataDir, "exclusions.json");
            if (File.Exists(working))
            {
                _exclusions = JsonSerializer.Deserialize<ExclusionList>(File.ReadAllText(working)) ?? new();
            }
        }
        catch { _exclusions = new(); }
        // Nested collections are made non-null whatever the JSON held, so later code uses them
        // without checks.
        _exclusions.WindowsApps ??= new();
        _exclusions.DomainsDirect ??= new();
        _exclusions.DomainsDirect.Suffix ??= new();
    }

    private void LoadSettings()
    {
        // Invalid JSON or a read error falls back to default settings.
        try
        {
            if (File.Exists(SettingsPath))
                _settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch { _settings = new(); }
        // Null lists from the JSON are replaced with empty ones.
        _settings.Sources ??= new();
        _settings.TgSources ??= new();
        _settings.CustomExcludedExe ??= new();
        // DNS values pass through YandexDns.NormalizeVpn and NormalizeDirect. Only when that
        // changes them is the file rewritten, using the same temp-file replace as SaveSettings,
        // with errors ignored.
        string vpnDns = YandexDns.NormalizeVpn(_settings.VpnDns);
        string directDns = YandexDns.NormalizeDirect(_settings.DirectDns);
        if (vpnDns != _settings.VpnDns || directDns != _settings.DirectDns)
        {
            _settings.VpnDns = vpnDns; _settings.DirectDns = directDns;
            try { Directory.CreateDirectory(AppDataDir); var tmp = SettingsPath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(_settings)); File.Move(tmp, SettingsPath, overwrite: true); } catch { }
        }
        (_settings.Mode == TunnelMode.ExceptRussia ? ModeExceptTab : ModeOnlyTab).IsChecked = true;
        // Вкладка Telegram при запуске не восстанавливается: открывается VLESS.
        if (_settings.Protocol == VpnProtocol.Telegram) _settings.Protocol = VpnProtocol.Vless;
        (_settings.Protocol == VpnProtocol.AmneziaWg ? AwgTab
            : VlessTab).IsChecked = true;
    }

    /// <summary>
    /// Reads mode and protocol back from the checked tabs before writing, so callers set the tabs
    /// first and then save. It returns false on any write error; callers that need memory and file
    /// to agree check this and revert.
    /// </summary>
    private bool SaveSettings()
    {
        _settings.Mode = ModeExceptTab.IsChecked == true ? TunnelMode.ExceptRussia : TunnelMode.OnlySelected;
        _settings.Protocol = AllTab.IsChecked == true ? VpnProtocol.All
            : AwgTab.IsChecked == true ? VpnProtocol.AmneziaWg
            : TgTab.IsChecked == true ? VpnProtocol.Telegram : VpnProtocol.Vless;
        try
        {
            // Write to a temp file then atomically replace, so a power loss
            // here can never truncate the settings file.
            Directory.CreateDirectory(AppDataDir);
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_settings));
            File.Move(tmp, SettingsPath, overwrite: true);
            return true;
        }
        // Best-effort flush: a failed write must never break the flow.
        catch { return false; }
    }

    /// <summary>
    /// The file name without extension is passed as the profile name. Files that AwgParser rejects
    /// are skipped silently.
    /// </summary>
    private void LoadAwgProfiles()
    {
        if (!Directory.Exists(AwgStorePath)) return;
        foreach (var file in Directory.GetFiles(AwgStorePath, "*.conf"))
        {
            var profile = AwgParser.Parse(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file));
            if (profile != null) _awgProfiles.Add(profile);
        }
    }

    private async Task ReloadServersAsync()
    {
        if (_connected) return;   // не трогаем список под живым подключением
        // The selection is remembered by title, because the reloaded list holds newly parsed
        // objects.
        string? selectedKey = (ServerList.SelectedItem as IServerItem)?.Title;   // запомним выбор
        LoadTgProxies();
        // VLESS servers and subscription results are rebuilt from scratch. AmneziaWG profiles from
        // subscriptions are removed one by one, so profiles from files stay.
        _vless.Clear();
        _failedSources.Clear();
        _subInfo.Clear();
        foreach (var p in _awgFromSubs) _awgProfiles.Remove(p);
        _awgFromSubs.Clear();

        // Встроенные бесплатные серверы — только пока у пользователя нет своих подписок.
        if (_settings.Sources.Count == 0)
        {
            // общий список на сервере (free-servers.json): заменили файл — у всех обновится
            foreach (var link in _config.FreeServers ?? new())
            {
                // Free servers marked retired are dropped. The rest get IsFree, which hides error
                // details and shows the free plan line.
                var p = SubscriptionService.ParseVless(link.Trim());
                if (p != null && !RetiredNodes.IsRetired(p)) _vless.Add(p with { IsFree = true });
            }
        }

        // Подписки и ссылки, добавленные пользователем.
        foreach (var src in _settings.Sources.Select(SubscriptionService.NormalizeSource).Distinct().ToList())
        {
            // Sources were normalized and de-duplicated first, so one subscription written two
            // ways loads once.
            try
            {
                if (ProxyLinks.IsKnownScheme(src))
                {
                    // Прямая ссылка на сервер (не подписка): один сервер в список.
                    if (ProxyLinks.ParseAny(src) is { } d) AddUniqueVless(d);
                    continue;
                }
                if (SubscriptionService.IsAwgLine(src))
                {
                    // Прямая ссылка на AmneziaWG: один профиль сразу, без загрузки.
                    if (SubscriptionService.ParseAwgLine(src) is { } one) AddSubAwg(one);
                    continue;
                }
                // Only real subscriptions reach the network; direct links were handled above
                // without loading.
                StatusText.Text = "Загрузка подписки...";
                var content = await SubscriptionService.LoadFullAsync(src);
                foreach (var p in content.Servers) AddUniqueVless(p);
                foreach (var p in content.Awg) AddSubAwg(p);
                // Info is keyed by the normalized source, the same key RefreshSourcesList looks
                // up.
                if (content.Info != null) _subInfo[src] = content.Info;
                // Серверов нет или подписка закончилась — возможно, её больше нет.
                // Подсказку показываем один раз в конце, не на каждую ссылку.
                if ((content.Servers.Count == 0 && content.Awg.Count == 0)
                    || content.Info?.Expired == true) _failedSources.Add(src);
            }
            catch (Exception ex) { _failedSources.Add(src); HintText.Text = "Не удалось загрузить подписку: " + ex.Message; }
        }

        // Списки упорядочиваются по названию.
        foreach (var list in new[] { _vless, _awgProfiles })
        {
            // Sorting skips the Auto entry; ApplyUi puts it back through PlaceAuto.
            var sorted = ServerNames.Sorted(list.Where(i => i is not AutoServerItem));
            list.Clear();
            foreach (var item in sorted) list.Add(item);
        }

        StatusText.Text = "Не подключено";
        // Подписка, которая перестала работать, не должна молча оставлять
        // пустой список: открываем «Мои подписки», где видно, что с ней
        // не так и где её можно заменить или удалить. Не поверх
        // открытой шторки добавления.
        if (_failedSources.Count > 0 && !_connected && AddSheet.Visibility != System.Windows.Visibility.Visible)
        {
            // This status only shows when the sources sheet opens, and not over an open add sheet.
            StatusText.Text = "Подписка не загружается";
            HintText.Text = "";
            RefreshSourcesList();
            SourcesNote.Text = "Подписка закончилась или не загрузилась (возможно, нет интернета). Если она больше не нужна, удалите её.";
            SourcesSheet.Visibility = System.Windows.Visibility.Visible;
        }
        // ApplyUi rebinds the current tab's list and re-adds Auto.
        ApplyUi();
        // Passing the remembered title lets SelectDefault return to the same server. ApplyUi's own
        // call passes none.
        if (!IsAwg && ServerList.SelectedItem == null) SelectDefault(selectedKey);

        // Автоматический замер в фоне — не чаще раза в пять минут.
        // Ручное «Проверить» — всегда.
        _ = RunPingAsync(userAsked: false);
    }

    /// <summary>
    /// Duplicates are found by DedupKey, so the same server from a direct link and from a
    /// subscription is listed once, and the first one added stays.
    /// </summary>
    private void AddUniqueVless(ServerProfile p)
    {
        if (_vless.OfType<ServerProfile>().Any(x => x.DedupKey == p.DedupKey)) return;
        _vless.Add(p);
    }

    /// <summary>
    /// A subscription profile whose tunnel name is already listed, from a file or an earlier
    /// source, is dropped. Only added ones are tracked in _awgFromSubs.
    /// </summary>
    private void AddSubAwg(AwgProfile profile)
    {
        if (_awgProfiles.OfType<AwgProfile>().Any(x => x.TunnelName == profile.TunnelName)) return;
        _awgFromSubs.Add(profile);
        _awgProfiles.Add(profile);
    }

    /// <summary>Не требуем выбора сервера: из видимого списка берём "Авто", иначе первый рабочий.</summary>
    private void SelectDefault(string? previousKey = null)
    {
        // Order of preference: Auto when auto-select is on (never on Telegram), then the saved
        // server, then the previous title, then the first supported VLESS server, then any
        // non-Auto item.
        var items = ServerList.Items.Cast<IServerItem>().ToList();
        IServerItem? pick = null;
        if (_settings.AutoServer && !IsTg) pick = items.FirstOrDefault(i => i is AutoServerItem);
        pick ??= items.FirstOrDefault(i => AutoPicker.Matches(i, _settings.SelectedServer));
        if (previousKey != null)              // после обновления списка — остаёмся на том же сервере
            pick ??= items.FirstOrDefault(i => i.Title == previousKey);
        pick ??= items.FirstOrDefault(i => i is ServerProfile sp && sp.Supported);
        pick ??= items.FirstOrDefault(i => i is not AutoServerItem);
        // The pick is applied quietly so it does not overwrite the saved choice.
        if (pick != null) SelectQuietly(pick);
    }

    /// <summary>Выбор при загрузке/переключении вкладок — без записи настроек.</summary>
    private void SelectQuietly(IServerItem item)
    {
        // finally clears the flag even if a selection handler throws.
        _programmaticSelect = true;
        try { ServerList.SelectedItem = item; }
        finally { _programmaticSelect = false; }
    }

    /// <summary>"Авто" — первый пункт списка, как в Karing: выбирают из него, не
    /// из отдельного переключателя. В других списках его нет.</summary>
    private void PlaceAuto(ObservableCollection<IServerItem>? target)
    {
        // Something to connect to means a supported VLESS server or any AmneziaWG profile;
        // Telegram proxies do not count.
        static bool Has(ObservableCollection<IServerItem> l) => l.Any(i => i is ServerProfile sp && sp.Supported || i is AwgProfile);
        // Auto is first taken out of every other list, so it sits in at most one of them at a
        // time.
        foreach (var l in new[] { _vless, _awgProfiles, _all })
            if (!ReferenceEquals(l, target) && l.Contains(_autoItem)) l.Remove(_autoItem);
        if (target == null) return;
        // «Авто» стоит первым, только если в списке есть к чему подключаться.
        bool has = Has(target);
        // Example: after sorting, Auto found at index 2 is removed and put back at 0. A list with
        // nothing to connect to loses it.
        int at = target.IndexOf(_autoItem);
        if (has && at == 0) return;
        if (at >= 0) target.RemoveAt(at);
        if (has) target.Insert(0, _autoItem);
    }

    /// <summary>
    /// The saved server among the given items, ignoring Auto; null when the saved key matches
    /// nothing.
    /// </summary>
    private IServerItem? ManualItem(IEnumerable<IServerItem> list) =>
        list.FirstOrDefault(i => i is not AutoServerItem && AutoPicker.Matches(i, _settings.SelectedServer));

    /// <summary>Лучший сервер сейчас: одна короткая попытка соединения до каждого.</summary>
    private async Task<IServerItem?> ResolveAutoAsync()
    {
        // Candidates come from the visible list, so the current tab limits the choice.
        var all = ServerList.Items.Cast<IServerItem>().ToList();
        var reachable = all.Where(i => i is not AutoServerItem);
        var manual = ManualItem(reachable);
        // Проверяем тем протоколом, который выбрал пользователь. На вкладке
        // «Все» — протоколом выбранного сервера.
        var list = AutoPicker.Candidates(reachable, IsAwg || (IsAll && manual is AwgProfile), manual);
        // With no candidates it returns null before touching the UI.
        if (list.Count == 0) return null;

        // Marks Auto as checking and sets _busy, which blocks ping passes and the toggle action
        // while the pick runs.
        _autoItem.Update(_autoItem.Pick, null, checking: true);
        StatusText.Text = "Подключение...";
        HintText.Text = "Выбираю лучший сервер…";
        _busy = true;
        ConnectButton.IsEnabled = false;
        SyncDesktop();
        try
        {
            // Выбранный пользователем и прошлый лучший передаются отдельно.
            var (pick, elapsed, results) = await AutoPicker.RunAsync(
                list, CheckOneAsync, _settings.SelectedServer, _settings.LastAutoServer,
                (item, ms) => Dispatcher.BeginInvoke(() =>
                {
                    // Progress callbacks come off the UI thread. Each stores a ping in
                    // PingService's cache, preferring the list value from _shownPing so the row
                    // and the pick show the same number.
                    if (item.PingEndpoint is var (h, p))       // кеш замера тоже, чтобы пинг совпадал с проверкой
                        PingService.Set(h, p, _shownPing.TryGetValue(AutoPicker.Key(item), out var sp) ? sp : ms);
                    item.NotifyPing();
                }), AutoPicker.BudgetMs, AutoPicker.GraceMs);
            // No pick at all returns null, and the caller reports that no server is available.
            if (pick == null) return null;
            // Запасной выбор — не «лучший сервер», его не запоминаем.
            if (!pick.Fallback)
            {
                // Only a real pick is saved as the last best server.
                _settings.LastAutoServer = AutoPicker.Key(pick.Item);
                SaveSettings();
            }
            // Показываем тот же пинг, что и в списке рядом, если он есть.
            _autoItem.Update(pick.Item,
                pick.Ms != null && _shownPing.TryGetValue(AutoPicker.Key(pick.Item), out var shown) && shown > 0
                    ? shown : pick.Ms, checking: false);
            // Candidates with no result, or with a result of zero or less, are counted as without
            // a working answer.
            AutoLog($"выбор за {elapsed} мс: {pick.Item.Title} {(pick.Ms is int m ? m + " мс" : "(запасной: проверка не прошла)")}; " +
                    $"кандидатов {list.Count}, без рабочего ответа {list.Count(c => !results.TryGetValue(AutoPicker.Key(c), out var slow) || slow <= 0)}");
            if (pick.Fallback) HintText.Text = $"Проверка не прошла ни у одного сервера: подключаюсь к «{pick.Item.Title}»";
            return pick.Item;
        }
        finally { _busy = false; ConnectButton.IsEnabled = true; }
    }

    /// <summary>Проверяет один сервер VLESS для "Авто" и запоминает пинг,
    /// который показывается в списке.</summary>
    private static async Task<int> CheckVlessAsync(ServerProfile sp, CancellationToken ct)
    {
        // Returns the real check time, which is used for ranking. The separate list value is
        // stored under the same AutoPicker key.
        var (real, shown) = await PingService.CheckForListAsync(sp, ct);
        _shownPing[AutoPicker.Key(sp)] = shown;
        return real;
    }

    /// <summary>Замер одного кандидата "Авто".</summary>
    private static Task<int> CheckOneAsync(IServerItem item, CancellationToken ct) => item switch
    {
        ServerProfile sp => CheckVlessAsync(sp, ct),
        _ => item.PingEndpoint is var (h, p) ? PingService.MeasureAsync(h, p, ct) : Task.FromResult(PingService.NotMeasured),
    };

    /// <summary>Одна строка в auto.log с отметкой времени; файл больше 64 КБ начинается заново.</summary>
    private static void AutoLog(string line)
    {
        // Above 64 KB (65,536 bytes) the file is deleted before the append, so it starts again
        // with this line. Any error is ignored.
        try
        {
            Directory.CreateDirectory(AppDataDir);
            var file = Path.Combine(AppDataDir, "auto.log");
            if (File.Exists(file) && new FileInfo(file).Length > 64 * 1024) File.Delete(file);
            File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// The checked tabs are the source of truth for which protocol is active.
    /// </summary>
    private bool IsAwg => AwgTab.IsChecked == true;
    private bool IsTg => TgTab.IsChecked == true;
    private bool IsAll => AllTab.IsChecked == true;

    private void ApplyUi()
    {
        // Перестраиваем список вкладки без записи настроек: смена выбора — это не
        // выбор пользователя.
        _programmaticSelect = true;
        // All list and selection changes below run with _programmaticSelect set.
        try
        {
            // The combined list is rebuilt from both lists every time. Auto is removed first so it
            // is not copied in.
            if (IsAll)
            {
                PlaceAuto(null); // убираем «Авто», чтобы не скопировать его в «Все»
                _all.Clear();
                foreach (var v in _vless) _all.Add(v);
                foreach (var a in _awgProfiles) _all.Add(a);
            }
            // Auto goes onto the list about to be shown; the Telegram tab passes null, which
            // removes it everywhere.
            PlaceAuto(IsTg ? null : IsAll ? _all : IsAwg ? _awgProfiles : _vless);
            ServerList.ItemsSource = IsTg ? _tg : IsAll ? _all : IsAwg ? _awgProfiles : _vless;
            // Only an empty selection is filled; an existing one is kept.
            if (ServerList.Items.Count > 0 && ServerList.SelectedIndex < 0) SelectDefault();
        }
        finally { _programmaticSelect = false; }

        // Приложения мимо туннеля: правила процессов работают только в sing-box.
        ModeExceptTab.IsEnabled = ModeOnlyTab.IsEnabled = AppsButton.IsEnabled = !IsAwg && !IsTg;
        // The add button is hidden on the Telegram tab. The cabinet button shows only on the
        // combined tab, and subscription management only when sources exist.
        PlusBtn.Visibility = IsTg ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        CabinetBtn.Visibility = IsAll ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SourcesBtn.Visibility = (!IsTg && _settings.Sources.Count > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ListTitle.Text = IsTg ? "Прокси для Telegram" : "Серверы";
        UpdatePlanText();
        // Caption and hint are left alone while connected, so a rebuild during a session keeps the
        // connected state on screen.
        if (!_connected) SetCaption(IsTg ? "Открыть в Telegram" : "Подключить");
        if (!_connected) HintText.Text = IsTg
            ? (ServerList.Items.Count == 0 ? "Бесплатные прокси для Telegram скоро появятся" : "Выберите прокси и нажмите кнопку: он откроется в Telegram. VPN не нужен.")
            : IsAwg
            ? (_awg.IsAvailable ? (ServerList.Items.Count == 0 ? "Добавьте подписку или конфиг AmneziaWG кнопкой «Добавить»." : "") : "Компонент AmneziaWG не найден: переустановите приложение.")
            : (ServerList.Items.Count == 0 ? "Нажмите «+» вверху, чтобы добавить подключение" : "");
    }

    /// <summary>Строка плана: Telegram, бесплатный план, срок подписки или канал новостей.</summary>
    private void UpdatePlanText()
    {
        // SubscriptionSuffix starts with " · ", which is trimmed here because the plan line uses
        // it alone.
        var sub = SubscriptionSuffix().TrimStart(' ', '·');
        // With Auto selected, the plan follows its current pick, or the first VLESS server before
        // any pick.
        var shown = ServerList.SelectedItem is AutoServerItem auto
            ? auto.Pick ?? _vless.OfType<ServerProfile>().FirstOrDefault()
            : ServerList.SelectedItem;
        // Priority: Telegram tab, then a free server, then the nearest subscription expiry, then
        // the news line.
        PlanText.Text = IsTg ? "Telegram · бесплатно"
            : shown is ServerProfile { IsFree: true }
            ? "Бесплатный план · " + _config.FreeSpeedLabel
            : sub.Length > 0 ? sub : "Новости и поддержка · @GarvebexBoost";
    }

    /// <summary>Срок последней подписки с датой ("· до 21.06"); без подписки — пусто.</summary>
    private string SubscriptionSuffix()
    {
        // Показываем то, что кончается раньше: подписок может быть несколько
        var nearest = _subInfo.Values.Where(i => i.HasExpire).OrderBy(i => i.ExpireUnix).FirstOrDefault();
        // Only subscriptions with an expiry count, and the earliest ExpireUnix wins. An empty days
        // text gives an empty suffix.
        var days = nearest?.DaysText();
        return string.IsNullOrEmpty(days) ? "" : " · " + days;
    }

    /// <summary>Текст кнопки подключения по слоту шаблона.</summary>
    private void SetCaption(string text)
    {
        // The caption TextBlock lives in the button template, so it is found by name. If it is not
        // found, nothing changes.
        if (ConnectButton.Template.FindName("Caption", ConnectButton) is System.Windows.Controls.TextBlock tb) tb.Text = text;
    }

    /// <summary>Прокси для Telegram: из конфигурации приложения и добавленные пользователем.</summary>
    private void LoadTgProxies()
    {
        _tg.Clear();

        // Configured proxies go through TelegramHosts.Apply with the hosts from the update
        // manifest. Links that do not parse are skipped.
        foreach (var cfg in _config.TelegramProxies ?? new())
            if (TgProxyParser.Parse(TelegramHosts.Apply(cfg.Link, cfg.Id, _settings.TgHosts), cfg.Name) is { } p) _tg.Add(p);
        // The counter is incremented for every user link before parsing, so a link that fails
        // still uses a number.
        int i = 0;
        foreach (var link in _settings.TgSources)
            if (TgProxyParser.Parse(link, $"Мой прокси {++i}") is { } p) _tg.Add(p);
    }

    private void OpenTgProxy(TgProxy proxy)
    {
        try
        {
            // The proxy link is handed to the shell for its registered handler. Any failure shows
            // the hint to install Telegram Desktop.
            Process.Start(new ProcessStartInfo(proxy.Link) { UseShellExecute = true });
            StatusText.Text = "Открыто в Telegram";
            HintText.Text = "Подтвердите добавление прокси в окне Telegram";
        }
        catch (Exception)
        { StatusText.Text = "Не удалось открыть"; HintText.Text = "Установите Telegram Desktop и повторите"; }
    }

    private void Protocol_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignored before the window has loaded and while connected; ConnectAsync also disables the
        // tabs for the session.
        if (!IsLoaded || _connected) return;
        ApplyUi();
    }

    /// <summary>Выбор сервера: запоминается, а при живом подключении — переключение на него.</summary>
    private void ServerList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The plan line follows every selection change, quiet ones included.
        UpdatePlanText();
        // Выбор сервера пользователем (клик по списку) — запоминаем.
        // Автовыбор и выбор при переключении вкладок настройки не трогают.
        if (!_programmaticSelect && !IsTg && ServerList.SelectedItem is IServerItem manual)
        {
            // Выбор «Авто» включает автовыбор, выбор сервера — выключает.
            if (manual is AutoServerItem) _settings.AutoServer = true;
            else { _settings.SelectedServer = AutoPicker.Key(manual); _settings.AutoServer = false; }
            // Only user clicks outside the Telegram tab reach this save.
            SaveSettings();
        }
        // Смена выбора во время соединения — переподключаемся на выбранное
        if (_connected && !_switching && !_programmaticSelect && !IsTg &&
            ServerList.SelectedItem is IServerItem target)
        {
            // Picking Auto again counts as the same choice only when the session came through
            // Auto. A server counts only if it is the very object that is connected.
            bool same = target is AutoServerItem ? _connectedViaAuto : ReferenceEquals(target, _connectedItem);
            // The switch runs detached, and returning skips the unsupported-server note.
            if (!same) { _ = SwitchAsync(target); return; }
            if (target is not AutoServerItem) _connectedViaAuto = false;   // выбран конкретный — больше не «Авто»
        }
        // The unsupported note is shown only while disconnected.
        if (!_connected && ServerList.SelectedItem is ServerProfile note && !note.Supported)
            HintText.Text = $"Сервер «{note.Name}»: вариант {note.ProtocolLabel} / {note.Transport.ToUpperInvariant()} / {note.Security.ToUpperInvariant()} пока не поддерживается.";
    }

    /// <summary>
    /// The state string drives the dot, link text and ink. Online needs the exact connected text,
    /// while connecting matches the connecting or switching prefix. SyncDesktop runs before the
    /// caption and glow are set.
    /// </summary>
    private void SetState(string state, string caption, System.Windows.Media.Brush brush, System.Windows.Media.Color glow)
    {
        StatusText.Text = state;
        bool online = state == "Подключено";
        bool connecting = state.StartsWith("Подключение") || state.StartsWith("Переключение");
        LinkDot.Fill = new System.Windows.Media.SolidColorBrush(online
            ? System.Windows.Media.Color.FromRgb(52, 211, 153)
            : connecting ? System.Windows.Media.Color.FromRgb(251, 191, 36)
            : System.Windows.Media.Color.FromRgb(113, 113, 122));
        LinkText.Text = online ? "Защищено" : connecting ? "Подключение…" : "Не защищено";
        // A resource reference rather than a fixed brush, so a later caption theme change also
        // recolours this text.
        LinkText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            online ? "CaptionConnectedInk" : "CaptionMutedInk");
        ConnectButton.Tag = brush;
        SyncDesktop();
        if (ConnectButton.Template.FindName("Caption", ConnectButton) is System.Windows.Controls.TextBlock tb) tb.Text = caption;
        if (ConnectButton.Template.FindName("Glow", ConnectButton) is System.Windows.Media.Effects.DropShadowEffect g) g.Color = glow;
    }

    // ===================================================================
    // Ring animation around the button.
    // ===================================================================
    private void StartPulse()
    {
        ((System.Windows.Media.Animation.Storyboard)FindResource("PulseStoryboard")).Begin(this, true);
        ((System.Windows.Media.Animation.Storyboard)FindResource("SpinStoryboard")).Stop(this);
        // The spin arc is hidden as the pulse takes over from it.
        SpinArc.Opacity = 0;
    }

    private void StopPulse()
    {
        ((System.Windows.Media.Animation.Storyboard)FindResource("PulseStoryboard")).Stop(this);
        // Stopping the storyboard releases the animated values, and the rings are then set to zero
        // opacity so they disappear.
        Ring1.Opacity = 0; Ring2.Opacity = 0;
    }

    private void StartSpin()
    {
        // The arc becomes visible before the spin starts. StopSpin and StartPulse hide it again.
        SpinArc.Opacity = 0.9;
        ((System.Windows.Media.Animation.Storyboard)FindResource("SpinStoryboard")).Begin(this, true);
    }

    private void StopSpin()
    {
        ((System.Windows.Media.Animation.Storyboard)FindResource("SpinStoryboard")).Stop(this);
        SpinArc.Opacity = 0;
    }

    private async void RefreshBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Refreshing under a live connection is refused, as ReloadServersAsync would not touch the
        // list anyway.
        if (_connected) { HintText.Text = "Отключитесь, чтобы обновить подписку"; return; }
        // The button is disabled for the reload so clicks cannot overlap.
        RefreshBtn.IsEnabled = false;
        try
        {
            StatusText.Text = "Обновляю подписку…";
            await ReloadServersAsync();
            StatusText.Text = "Подписка обновлена";
        }
        finally { RefreshBtn.IsEnabled = true; }
    }

    private async Task CheckForUpdateAsync(bool userAsked)
    {
        // Besides the update manifest, the check also refreshes the Telegram hosts taken from
        // UpdateService.LastManifest.
        var manifest = await UpdateService.CheckAsync();
        // Адреса прокси Telegram приходят вместе с манифестом обновления.
        // Плохая разметка — старые значения.
        if (TelegramHosts.Parse(UpdateService.LastManifest) is { } hosts
            && !(_settings.TgHosts ?? new()).OrderBy(x => x.Key).SequenceEqual(hosts.OrderBy(x => x.Key)))
        {
            // The hosts changed, compared after sorting by key so their order does not matter.
            // They are saved and the Telegram proxies are rebuilt.
            _settings.TgHosts = hosts; SaveSettings();
            // A current Telegram selection is looked up again by title after the rebuild.
            if (!IsTg || ServerList.SelectedItem == null)
                LoadTgProxies();
            else
            {
                // The current Telegram selection is kept across the reload.
                string? title = (ServerList.SelectedItem as IServerItem)?.Title;
                LoadTgProxies();
                SelectQuietly(_tg.FirstOrDefault(t => t.Title == title)!);
            }
        }
        // A null manifest ends the method here; only a check the user asked for reports it.
        if (manifest == null)
        {
            if (userAsked) { StatusText.Text = "Обновлений нет"; HintText.Text = "У вас последняя версия " + AppVersionText(); }
            return;
        }
        // After Later, automatic checks stay quiet unless the update is mandatory. A check the
        // user asked for always shows it.
        if (_updateDismissed && !userAsked && !manifest.Mandatory) return;

        // A new manifest drops any earlier download, so the next click downloads again.
        _pendingUpdate = manifest;
        _downloadedInstaller = null;
        UpdateYesText.Text = "Обновить сейчас";
        UpdateTitle.Text = "Доступно обновление " + manifest.Version;
        UpdateNotes.Text = string.IsNullOrWhiteSpace(manifest.Notes) ? "Установлена версия " + AppVersionText() : manifest.Notes;
        UpdateStatus.Text = "Программа скачает обновление, проверит его и сама перезапустится. Подписки и настройки сохранятся.";
        UpdateProgress.Visibility = System.Windows.Visibility.Collapsed;
        UpdateYes.IsEnabled = true;
        // A mandatory update hides Later.
        UpdateLater.Visibility = manifest.Mandatory ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // Shows and activates the window if it was hidden to the tray.
        ShowFromTrayPublic();   // если окно спрятано — показать
        UpdateSheet.Visibility = System.Windows.Visibility.Visible;
    }

    private async void UpdateYes_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var info = _pendingUpdate;
        if (info == null) return;

        // Второй клик после скачивания: устанавливаем — установщик подождёт,
        // пока мы закроемся, и запустит новую версию сам.
        if (_downloadedInstaller != null)
        {
            // Both buttons are disabled while the install starts. The 400 ms delay lets the status
            // render before the window closes.
            UpdateYes.IsEnabled = false; UpdateLater.IsEnabled = false;
            UpdateStatus.Text = "Устанавливаю обновление. Приложение перезапустится само…";
            await Task.Delay(400);
            // _reallyExit is set only after StartInstall succeeds, so Closing then lets the window
            // go. On failure both buttons come back.
            try { UpdateService.StartInstall(_downloadedInstaller); _reallyExit = true; Close(); }
            catch (Exception ex) { UpdateStatus.Text = "Не удалось запустить установку: " + ex.Message; UpdateYes.IsEnabled = true; UpdateLater.IsEnabled = true; }
            return;
        }

        UpdateYes.IsEnabled = false; UpdateLater.IsEnabled = false;
        UpdateProgress.Visibility = System.Windows.Visibility.Visible;
        UpdateProgress.Value = 0;
        UpdateStatus.Text = "Скачиваю обновление… 0%";

        // Later cancels this token.
        _updateCts = new CancellationTokenSource();
        try
        {
            // Progress created on the UI thread posts reports back to it. p is a fraction, for
            // example 0.42 shows "42%".
            var progress = new Progress<double>(p =>
            {
                UpdateProgress.Value = p;
                UpdateStatus.Text = $"Скачиваю обновление… {(int)(p * 100)}%";
            });
            _downloadedInstaller = await UpdateService.DownloadAsync(info, progress, _updateCts.Token);
            UpdateProgress.Value = 1;
            UpdateStatus.Text = "Обновление скачано и проверено. Нажмите кнопку, чтобы установить его сейчас: приложение перезапустится само, подписки и настройки сохранятся.";
            UpdateYesText.Text = "Установить и перезапустить";
            UpdateYes.IsEnabled = true;
            // Later is enabled again only for optional updates.
            UpdateLater.IsEnabled = !info.Mandatory;
        }
        catch (Exception ex)
        {
            // The error text is cut to 160 characters.
            UpdateStatus.Text = "Не удалось скачать обновление: " + (ex.Message.Length > 160 ? ex.Message[..160] : ex.Message);
            UpdateYes.IsEnabled = true; UpdateLater.IsEnabled = true;
            UpdateProgress.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void UpdateLater_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Cancels a running download before hiding the sheet. _updateDismissed keeps automatic
        // checks from opening it again.
        _updateCts?.Cancel();
        _updateDismissed = true;
        UpdateSheet.Visibility = System.Windows.Visibility.Collapsed;
        UpdateLater.IsEnabled = true;
    }

    private static string AppVersionText()
    {
        var v = typeof(MainWindow).Assembly.GetName().Version;
        return v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>Tap the version label to check for updates right now.</summary>
    private void VersionText_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        string built = "";
        // The build time shown is the assembly file's last write time. Any error leaves it empty.
        try { built = File.GetLastWriteTime(typeof(MainWindow).Assembly.Location).ToString("dd.MM.yyyy HH:mm"); } catch { }
        StatusText.Text = "Garvebex Boost " + AppVersionText();
        HintText.Text = built.Length > 0 ? "Сборка от " + built + " · vpn-site.example" : "vpn-site.example";
        _ = CheckForUpdateAsync(userAsked: true);
    }

    // ---------------------------------------------------------------------
    // Трей: фоновая работа, быстрый доступ к окну.
    // ---------------------------------------------------------------------
    /// <summary>Явный выход: крестик только прячет окно в трей, а выходят через трей.</summary>
    public void AllowExit() => _reallyExit = true;

    private void InitTray()
    {
        // Any failure leaves _tray null, which the background-start check in the constructor looks
        // at.
        try
        {
            var icon = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/icon.ico"))!;
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Открыть Garvebex Boost", null, (_, _) => ShowFromTray());
            // Exit sets _reallyExit before Close, so Closing lets it through.
            menu.Items.Add("Выход", null, (_, _) => { _reallyExit = true; Dispatcher.Invoke(Close); });
            _tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = new System.Drawing.Icon(icon.Stream),
                Text = "Garvebex Boost",
                Visible = true,
                ContextMenuStrip = menu,
            };
            _tray.MouseClick += (_, ev) =>
            {
                // Left click restores the window; other buttons leave it to the context menu.
                if (ev.Button == System.Windows.Forms.MouseButtons.Left) ShowFromTray();
            };
        }
        catch { }
    }

    public void ShowFromTrayPublic() => ShowFromTray();

    private void ShowFromTray()
    {
        // Dispatcher.Invoke lets this run from any thread.
        Dispatcher.Invoke(() =>
        {
            Show();
            // A minimized window is restored before activation.
            if (WindowState == System.Windows.WindowState.Minimized) WindowState = System.Windows.WindowState.Normal;
            Activate();
        });
    }

    // ---------------------------------------------------------------------
    // Раскрытие панели нижней полоской ---------------------------------------
    private double PanelFullHeight()
    {
        // Measures the content at the body's width, or 400 if it has not been laid out yet, with
        // unlimited height, giving the height the open panel needs.
        PanelContent.Measure(new System.Windows.Size(
            PanelBody.ActualWidth > 0 ? PanelBody.ActualWidth : 400, double.PositiveInfinity));
        return PanelContent.DesiredSize.Height;
    }

    private void AnimatePanel(bool open)
    {
        _panelOpen = open;
        // A NaN height means auto size, so the rendered height is the starting point.
        var from = double.IsNaN(PanelBody.Height) ? PanelBody.ActualHeight : PanelBody.Height;
        double to = open ? _fullHeight : 0;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(from, to, TimeSpan.FromMilliseconds(320))
        { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        // FillBehavior.Stop releases the property when the animation ends. Completed then sets the
        // final value: NaN (auto) when open so the content can grow, 0 when closed.
        anim.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
        anim.Completed += (_, _) => { PanelBody.Height = open ? double.NaN : 0; PanelContent.Opacity = open ? 1 : 0; };
        PanelContent.BeginAnimation(System.Windows.UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(open ? 1 : 0, TimeSpan.FromMilliseconds(260)));
        PanelBody.BeginAnimation(System.Windows.FrameworkElement.HeightProperty, anim);
        // This local value is what shows once the animation lets go, until Completed replaces it.
        PanelBody.Height = to;
    }

    /// <summary>
    /// _dragMoved tells a click from a drag: a move of more than 3 pixels counts as a drag.
    /// </summary>
    private bool _dragging, _dragMoved;
    private double _dragStartY, _dragStartHeight;

    private void PanelHandle_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _fullHeight = PanelFullHeight();
        // Any running height animation is removed so the local height set below takes effect at
        // once.
        PanelBody.BeginAnimation(System.Windows.FrameworkElement.HeightProperty, null);
        _dragStartY = e.GetPosition(this).Y;
        // The drag starts from the height the panel is shown at, measured
        // first, so the panel does not jump when the grab starts.
        _dragStartHeight = _panelOpen ? Math.Max(PanelBody.ActualHeight, _fullHeight) : 0;
        PanelBody.Height = _dragStartHeight;
        _dragging = true; _dragMoved = false;
        // Capture keeps move and up events coming while the pointer is off the handle.
        PanelHandle.CaptureMouse();
    }

    private void PanelHandle_Move(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_dragging) return;
        var dy = e.GetPosition(this).Y - _dragStartY;
        if (Math.Abs(dy) > 3) _dragMoved = true;
        // Dragging upward gives a negative dy and grows the panel, clamped to the measured height.
        // Example: start 300, full 300, dy 120 gives 180 and opacity 0.6.
        var h = Math.Clamp(_dragStartHeight - dy, 0, _fullHeight);
        PanelBody.Height = h;
        // A zero full height keeps full opacity instead of dividing by zero.
        PanelContent.Opacity = _fullHeight > 0 ? h / _fullHeight : 1;
    }

    private void PanelHandle_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false; PanelHandle.ReleaseMouseCapture();
        // A click toggles the panel; a drag opens it if released above half height. Example: with
        // full height 300, release at 160 opens it and 140 closes it.
        bool open = _dragMoved ? PanelBody.Height > _fullHeight / 2 : !_panelOpen;
        AnimatePanel(open);
    }

    /// <summary>Ручная проверка серверов.</summary>
    private void PingBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _ = RunPingAsync(userAsked: true);
    }

    /// <summary>Замер всех серверов видимого списка; по его итогам обновляется пункт «Авто».</summary>
    private async Task RunPingAsync(bool userAsked)
    {
        // Автоматическая проверка — не чаще раза в пять минут; ручная — всегда заново.
        if (!userAsked && DateTime.UtcNow - _lastCheck < AutoRecheck) return;
        // Skipped while a connect or Auto pick is running.
        if (_busy) return;
        _lastCheck = DateTime.UtcNow;
        // Only one pass runs at a time: a new one cancels the previous pass.
        _pingCts?.Cancel();
        var cts = _pingCts = new CancellationTokenSource();
        // Замер над текущим видимым списком.
        var items = ServerList.Items.Cast<IServerItem>().ToList();
        var previousHint = HintText.Text;   // объявления («догружен список») не затираем
        if (userAsked) HintText.Text = "Проверяю серверы…";
        try
        {
            // Each measured item is notified on the UI thread so its row refreshes.
            await PingService.MeasureAllAsync(items, item =>
                Dispatcher.BeginInvoke(item.NotifyPing), cts.Token);
            if (userAsked) HintText.Text = _connected ? previousHint : "";

            // Собранный пинг сразу обновляет пункт «Авто», если
            // подключение не идёт через него.
            var listed = items.Where(i => i is not AutoServerItem);
            var manual = ManualItem(listed);
            var candidates = AutoPicker.Candidates(listed, IsAwg || (IsAll && manual is AwgProfile), manual);
            // Candidates are ranked from cached pings, 0 where none exist, instead of being
            // measured again. Choose gets no saved or last choice.
            var results = candidates.Where(c => c.PingEndpoint != null)
                .ToDictionary(AutoPicker.Key, c => PingService.Cached(c.PingEndpoint!.Value.Host, c.PingEndpoint!.Value.Port) ?? 0);
            var pick = AutoPicker.Choose(candidates, results, null, null);
            // Auto's shown pick changes only for a real pick, and not while a session made through
            // Auto is live, so its label stays on the server in use.
            if (pick != null && !pick.Fallback && (!_connected || !_connectedViaAuto))
                _autoItem.Update(pick.Item, pick.Ms, checking: false);
        }
        catch (OperationCanceledException) { }
    }

    // ---------------------------------------------------------------------
    // Панели интерфейса: подписки, исключения, шторка добавления -----------
    // ---------------------------------------------------------------------
    private void SourcesBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Other sheets are closed and the editor reset before the sources sheet opens.
        AddSheet.Visibility = System.Windows.Visibility.Collapsed;
        AppsSheet.Visibility = System.Windows.Visibility.Collapsed;
        ResetSourceEditor();
        RefreshSourcesList();
        SourcesSheet.Visibility = System.Windows.Visibility.Visible;
    }

    private void RefreshSourcesList()
    {
        SourcesNote.Text = "Здесь то, что вы добавили сами. Удалите закончившуюся подписку, и снова появятся бесплатные серверы.";
        var rows = new List<SourceEntry>();
        // Each row keeps its source's index, which the edit and remove handlers expect in the
        // button Tag.
        for (int i = 0; i < _settings.Sources.Count; i++)
        {
            var src = _settings.Sources[i];
            // AmneziaWG lines and direct server links show their own name and cannot be edited.
            if (SubscriptionService.IsAwgLine(src))
            {
                rows.Add(new SourceEntry
                {
                    Display = SubscriptionService.ParseAwgLine(src)?.Name ?? "Профиль AmneziaWG",
                    Detail = "AmneziaWG", Index = i,
                    EditVisibility = System.Windows.Visibility.Collapsed,
                });
                continue;
            }
            if (ProxyLinks.IsKnownScheme(src))
            {
                rows.Add(new SourceEntry
                {
                    Display = ProxyLinks.ParseAny(src)?.Name ?? "Сервер VLESS",
                    Detail = "Отдельный сервер", Index = i,
                    EditVisibility = System.Windows.Visibility.Collapsed,
                });
                continue;
            }
            // A subscription URL is shown by host only; the full address is not displayed.
            if (Uri.TryCreate(src, UriKind.Absolute, out var uri))
            {
                string detail;
                // Days and traffic texts are joined by a dot, and an expired one gets a warning
                // sign. With both empty it reads as unlimited.
                if (_subInfo.TryGetValue(SubscriptionService.NormalizeSource(src), out var info))
                {
                    var parts = new[] { info.DaysText(), info.TrafficText() }.Where(s => s.Length > 0);
                    detail = (info.Expired ? "⚠ " : "") + string.Join(" · ", parts);
                    if (detail.Length == 0) detail = "Срок не ограничен";
                }
                else
                {
                    // With no info, a source that failed in the last reload gets a warning;
                    // otherwise the address stays hidden.
                    detail = _failedSources.Contains(SubscriptionService.NormalizeSource(src))
                        ? "⚠ Не загружается: возможно, закончилась" : "Адрес скрыт";
                }
                // Only HTTPS subscriptions are editable, matching the check in SaveSource_Click.
                rows.Add(new SourceEntry
                {
                    Display = "Подписка · " + uri.Host,
                    Detail = detail, Index = i,
                    EditVisibility = uri.Scheme == Uri.UriSchemeHttps
                        ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                });
            }
            else rows.Add(new SourceEntry { Display = "Подписка", Detail = "", Index = i, EditVisibility = System.Windows.Visibility.Collapsed });
        }
        SourcesList.ItemsSource = rows;
    }

    // The link editor opens empty: a saved subscription address is never
    // put back on the screen.
    private void ResetSourceEditor()
    {
        // A null _editingSource also makes SaveSource_Click return without doing anything.
        _editingSource = null;
        SourceEditor.Visibility = System.Windows.Visibility.Collapsed;
        SourceUrl.Clear();
    }

    private void EditSource_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // An index outside the current list is ignored.
        if (sender is not System.Windows.Controls.Button { Tag: int i }
            || i < 0 || i >= _settings.Sources.Count) return;
        // The old value is kept only in memory. The box stays empty and waits for the new link.
        _editingSource = _settings.Sources[i];
        SourceEditor.Visibility = System.Windows.Visibility.Visible;
        SourceUrl.Clear();
        SourceUrl.Focus();
    }

    private async void SaveSource_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The source being edited is captured so its replacement can be checked after the await.
        string? previous = _editingSource;
        if (previous == null) return;
        if (_connected || _busy)
        {
            SourcesNote.Text = "Отключите VPN перед заменой подписки.";
            return;
        }
        // The new link must be an absolute HTTPS URL after normalization.
        string next = SubscriptionService.NormalizeSource(SourceUrl.Text);
        if (!Uri.TryCreate(next, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            SourcesNote.Text = "Введите ссылку HTTPS.";
            return;
        }
        // The save button stays disabled until the finally below.
        SaveSource.IsEnabled = false;
        SourcesNote.Text = "Проверяю новую ссылку…";
        try
        {
            try
            {
                // The new link is loaded in full first, so an empty or expired one never replaces
                // a working source.
                var loaded = await SubscriptionService.LoadFullAsync(next);
                // If the edit was reset or the sheet closed during the load, the result is dropped
                // without a message.
                if (_editingSource != previous || SourcesSheet.Visibility != System.Windows.Visibility.Visible) return;
                if (loaded.Servers.Count == 0 && loaded.Awg.Count == 0 || loaded.Info?.Expired == true)
                {
                    SourcesNote.Text = "Новая подписка истекла или не содержит серверов.";
                    return;
                }

                // The index is looked up again after the await instead of reusing the one from
                // EditSource_Click.
                int index = _settings.Sources.IndexOf(previous);
                // Additions can change while this replacement is being verified.
                // Never restore a stale index or duplicate an endpoint accidentally.
                if (_connected || _busy || index < 0
                    || _settings.Sources.Where((_, i) => i != index)
                        .Any(source => SubscriptionService.NormalizeSource(source) == next))
                {
                    SourcesNote.Text = "Исходная подписка недоступна или новая ссылка уже добавлена.";
                    return;
                }
                // On a failed write the old link goes back in.
                _settings.Sources[index] = next;
                if (!SaveSettings())
                {
                    _settings.Sources[index] = previous;
                    SourcesNote.Text = "Не удалось сохранить новую ссылку.";
                    return;
                }
                ResetSourceEditor();
                // The reload fetches again, so _failedSources reflects the new link afterwards.
                await ReloadServersAsync();
                RefreshSourcesList();
                SourcesNote.Text = _failedSources.Contains(next)
                    ? "Ссылка заменена, но повторная загрузка не удалась."
                    : "Подписка заменена.";
            }
            catch (Exception)
            {
                SourcesNote.Text = "Не удалось проверить новую ссылку. Проверьте адрес и сеть.";
            }
        }
        finally { SaveSource.IsEnabled = true; }
    }

    private async void CheckSources_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checking reloads the server lists, so it is refused while connected or busy.
        if (_connected || _busy) { SourcesNote.Text = "Отключите VPN перед проверкой подписок."; return; }
        CheckSources.IsEnabled = false;
        try
        {
            SourcesNote.Text = "Проверяю подписки…";
            await ReloadServersAsync();
            RefreshSourcesList();
            SourcesNote.Text = _failedSources.Count == 0
                ? "Проверка завершена."
                : "Некоторые подписки не загрузились. Проверьте статус в списке.";
        }
        finally { CheckSources.IsEnabled = true; }
    }

    private async void RemoveSource_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: int i }
            || i < 0 || i >= _settings.Sources.Count) return;
        // Removal triggers a reload, so it is refused while connected or busy.
        if (_connected || _busy) { SourcesNote.Text = "Отключите VPN перед удалением подписки."; return; }
        if (System.Windows.MessageBox.Show(this, "Удалить подключение из приложения?", "Мои подписки",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        // The removed entry is kept so a failed write can insert it back at the same index.
        string removed = _settings.Sources[i];
        _settings.Sources.RemoveAt(i);
        if (!SaveSettings()) { _settings.Sources.Insert(i, removed); SourcesNote.Text = "Не удалось сохранить изменения."; return; }
        ResetSourceEditor();
        RefreshSourcesList();
        await ReloadServersAsync();
        // With no sources left, the free servers return, so both sheets close.
        if (_settings.Sources.Count == 0)
        {
            SourcesSheet.Visibility = System.Windows.Visibility.Collapsed;
            CodeSheet.Visibility = System.Windows.Visibility.Collapsed;
            StatusText.Text = "Показаны бесплатные серверы";
        }
    }

    private void SourcesClose_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ResetSourceEditor();
        CloseSheets();
    }

    // ---------------------------------------------------------------------
    // "+": шторка добавления и вход по коду ---------------------------------
    // ---------------------------------------------------------------------
    /// <summary>
    /// Вход по коду из Telegram-бота: код обменивается на личную ссылку,
    /// она добавляется как обычная подписка.
    /// </summary>
    private void CodeOpen_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The add sheet closes, and the box and hint are cleared before the code sheet opens.
        AddSheet.Visibility = System.Windows.Visibility.Collapsed;
        CodeBox.Text = "";
        CodeHint.Text = "";
        CodeSheet.Visibility = System.Windows.Visibility.Visible;
        CodeBox.Focus();
    }

    private void CodeBot_Click(object sender, System.Windows.RoutedEventArgs e) => OpenUrl("https://t.me/Chegaboost_bot", "Не удалось открыть бота");
    private void CodeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter submits the code like the button does.
        if (e.Key == System.Windows.Input.Key.Enter) CodeGo_Click(sender, e);
    }

    private async void CodeGo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The entry must pass CodeLogin.TryNormalize; the normalized digits are what gets sent.
        if (!CodeLogin.TryNormalize(CodeBox.Text, out var digits)) { CodeHint.Text = "Введите 6 цифр из бота"; return; }
        CodeGo.IsEnabled = false;
        // Grey while checking; after any failure the hint turns red.
        CodeHint.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(161, 161, 170));
        CodeHint.Text = "Проверяю код…";
        try
        {
            var (result, link) = await CodeLogin.ExchangeAsync(digits);
            // The box is cleared whatever the result.
            CodeBox.Text = "";
            switch (result)
            {
                case CodeResult.Ok:
                    // Ссылка — обычная подписка.
                    var key = SubscriptionService.NormalizeSource(link!);
                    // Duplicates are checked on normalized forms. An already known link still
                    // switches to the VLESS tab and reloads.
                    if (!_settings.Sources.Select(SubscriptionService.NormalizeSource).Contains(key)) _settings.Sources.Add(link!);
                    VlessTab.IsChecked = true;      // бесплатная группа VLESS
                    SaveSettings();
                    CloseSheets();
                    await ReloadServersAsync();
                    StatusText.Text = "Вы вошли: подписка добавлена";
                    return;
                case CodeResult.Invalid:
                    CodeHint.Text = "Код неверный, просрочен или уже использован. Получите новый в боте.";
                    break;
                case CodeResult.TooMany:
                    CodeHint.Text = "Слишком много попыток. Подождите пару минут и попробуйте снова.";
                    break;
                case CodeResult.Unavailable:
                    CodeHint.Text = "Сервер временно не принимает коды. Попробуйте позже.";
                    break;
                default:
                    CodeHint.Text = "Нет связи с сервером. Проверьте интернет и попробуйте снова.";
                    break;
            }
            CodeHint.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
        }
        finally { CodeGo.IsEnabled = true; }
    }

    /// <summary>
    /// Closes the network, sources, code, add and apps sheets. The update and import sheets are
    /// left as they are.
    /// </summary>
    private void CloseSheets()
    {
        NetworkSheet.Visibility = System.Windows.Visibility.Collapsed;
        SourcesSheet.Visibility = System.Windows.Visibility.Collapsed;
        CodeSheet.Visibility = System.Windows.Visibility.Collapsed;
        AddSheet.Visibility = System.Windows.Visibility.Collapsed;
        AppsSheet.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void Sheet_BackdropClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => CloseSheets();

    private void PlusBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // An open sources sheet is closed and its editor reset, so only one sheet shows.
        if (SourcesSheet.Visibility == System.Windows.Visibility.Visible)
        { ResetSourceEditor(); SourcesSheet.Visibility = System.Windows.Visibility.Collapsed; }
        AddBox.Text = "";
        (IsAwg ? AddAwgTab : AddVlessTab).IsChecked = true;
        // The add hint text does not depend on the chosen tab.
        UpdateAddHint();
        AppsSheet.Visibility = System.Windows.Visibility.Collapsed;
        AddSheet.Visibility = System.Windows.Visibility.Visible;
        AddBox.Focus();
    }

    private void AddProto_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (IsLoaded) UpdateAddHint();
    }

    private void UpdateAddHint()
    {
        AddHint.Text = "Вставьте ссылку подписки, vless://, awg:// или конфиг AmneziaWG. Всё определится само и добавится сразу.";
    }

    private void AddPaste_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clipboard access can throw, for example when another program holds it; this only shows a
        // hint.
        try { if (System.Windows.Clipboard.ContainsText()) AddBox.Text = System.Windows.Clipboard.GetText(); }
        catch { AddHint.Text = "Не удалось прочитать буфер обмена"; }
    }

    private void AddFile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Конфиги (*.conf;*.txt)|*.conf;*.txt|Все файлы|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        // Files over 1,000,000 bytes are refused before reading.
        if (new FileInfo(dialog.FileName).Length > 1_000_000) { AddHint.Text = "Файл слишком большой"; return; }
        AddBox.Text = File.ReadAllText(dialog.FileName);
        // Конфиг определяется сам — вкладка переключается на него же.
        if (AddBox.Text.Contains("[Interface]", StringComparison.OrdinalIgnoreCase))
            AddAwgTab.IsChecked = true;
    }

    private void AddCancel_Click(object sender, System.Windows.RoutedEventArgs e) => CloseSheets();

    /// <summary>Снять свои ссылки и вернуться к бесплатным серверам.</summary>
    private async void ClearMine_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clearing is refused while connected.
        if (_connected) { AddHint.Text = "Сначала отключитесь"; return; }
        // Only Sources is cleared; AmneziaWG files and excluded programs stay.
        _settings.Sources.Clear();
        SaveSettings();
        CloseSheets();
        await ReloadServersAsync();
        StatusText.Text = "Показаны бесплатные серверы";
    }

    private async void AddConfirm_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var text = AddBox.Text.Trim();
        if (text.Length == 0) { AddHint.Text = "Сначала вставьте ссылку или конфиг"; return; }
        try
        {
            // Конфиг AmneziaWG узнаётся по содержимому, независимо от вкладки.
            if (text.TrimStart().StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase))
            {
                // The name counts every AmneziaWG profile, including subscription ones. With 2 in
                // the list it is "AmneziaWG 3", or the next number that no stored file or listed
                // profile has.
                int n = _awgProfiles.Count(i => i is not AutoServerItem) + 1;
                while (File.Exists(Path.Combine(AwgStorePath, $"AmneziaWG {n}.conf")) || _awgProfiles.OfType<AwgProfile>().Any(p => p.Name == $"AmneziaWG {n}")) n++;
                // The name counts listed profiles plus one, then skips numbers already used by a
                // file or a listed name.
                string name = $"AmneziaWG {n}";
                // Parsing comes before the file write, so a rejected config leaves no file behind.
                var parsed = AwgParser.Parse(text, name);
                if (parsed == null)
                {
                    AddHint.Text = "Конфиг AmneziaWG не принят: нужны [Interface] и [Peer] с ключами и Endpoint, без команд PostUp/PreUp";
                    return;
                }
                Directory.CreateDirectory(AwgStorePath);
                File.WriteAllText(Path.Combine(AwgStorePath, name + ".conf"), text);
                _awgProfiles.Add(parsed);
                AwgTab.IsChecked = true;
                SaveSettings();
                CloseSheets();
                ApplyUi();
                StatusText.Text = "Добавлен профиль AmneziaWG";
                return;
            }

            // Один вставленный список или архив может содержать несколько ссылок.
            var lines = ExtractSourceLines(text);
            // Counts only new entries; existing ones are skipped without counting.
            int added = 0;
            // Принимаются ссылки серверов, awg:// и ссылки подписок https://.
            foreach (var line in lines)
            {
                bool ok = (ProxyLinks.IsKnownScheme(line) && ProxyLinks.ParseAny(line) != null)
                    || (SubscriptionService.IsAwgLine(line) && SubscriptionService.ParseAwgLine(line) != null)
                    || (line.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        && Uri.TryCreate(line, UriKind.Absolute, out _));
                if (!ok) continue;
                // Duplicates are compared in normalized form.
                if (!_settings.Sources.Select(SubscriptionService.NormalizeSource).Contains(SubscriptionService.NormalizeSource(line)))
                { _settings.Sources.Add(line); added++; }
            }
            if (added == 0) { AddHint.Text = "Не нашёл ссылку подписки (https://), ссылку сервера (vless://, vmess://, trojan://, ss://, hy2://), awg:// или конфиг AmneziaWG. Проверьте текст."; return; }

            VlessTab.IsChecked = true;      // бесплатная группа VLESS всегда
            SaveSettings();
            CloseSheets();
            await ReloadServersAsync();
            // The count covers everything now listed, not just what this paste added.
            StatusText.Text = $"Добавлено: {_vless.Count(i => i is not AutoServerItem) + _awgFromSubs.Count}";
        }
        catch (Exception ex) { AddHint.Text = "Ошибка: " + ex.Message; }
    }

    /// <summary>
    /// Splits on CR and LF, trims each line and drops empty ones.
    /// </summary>
    internal static IEnumerable<string> SplitLines(string t) =>
        t.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Список ссылок из вставленного текста; base64-обёртка — только если иначе ссылок нет.</summary>
    private static List<string> ExtractSourceLines(string text)
    {
        var lines = SplitLines(text).ToList();
        // Only text with no "://" anywhere is tried as base64.
        if (!lines.Any(l => l.Contains("://", StringComparison.Ordinal)))
        {
            try
            {
                // The URL-safe alphabet is mapped to the standard one, line breaks are removed and
                // padding is restored. Example: 6 characters get two '='.
                var b = text.Replace('-', '+').Replace('_', '/').Replace("\r", "").Replace("\n", "").Trim();
                b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
                // The strict UTF-8 decoder throws on invalid bytes, and the original lines are
                // kept then.
                lines = SplitLines(new System.Text.UTF8Encoding(false, true).GetString(Convert.FromBase64String(b))).ToList();
            }
            catch { }
        }
        // At most 300 lines are returned.
        return lines.Take(300).ToList();
    }

    // ---------------------------------------------------------------------
    // Список исключённых программ --------------------------------------------
    // ---------------------------------------------------------------------
    private void AppsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The add sheet closes, and the list is rebuilt before the apps sheet opens.
        AddSheet.Visibility = System.Windows.Visibility.Collapsed;
        RefreshAppsList();
        AppsSheet.Visibility = System.Windows.Visibility.Visible;
    }

    private void RefreshAppsList()
    {
        // User programs come first and can be removed; default exclusions follow without a remove
        // button.
        var list = new List<AppEntry>();
        foreach (var exe in _settings.CustomExcludedExe)
            list.Add(new AppEntry { Display = exe, Exe = exe, RemoveVisibility = System.Windows.Visibility.Visible });
        // Исключения по умолчанию: без кнопки удаления.
        foreach (var a in _exclusions.WindowsApps)
            list.Add(new AppEntry { Display = a.Name + "  ·  " + a.Exe, Exe = a.Exe, RemoveVisibility = System.Windows.Visibility.Collapsed });
        AppsList.ItemsSource = list;
        UpdateAppsButtonText();
    }

    private void UpdateAppsButtonText()
    {
        // The count shows both lists whatever the mode, unlike the desktop view's count.
        AppsButtonText.Text = $"Приложения мимо Boost ({_settings.CustomExcludedExe.Count + _exclusions.WindowsApps.Count})";
    }

    private void AppsPick_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите программу, которая будет работать без Boost",
            Filter = "Программы (*.exe)|*.exe",
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        if (dialog.ShowDialog() != true) return;
        foreach (var file in dialog.FileNames)
        {
            // Only the file name is stored; it is compared case-insensitively so a program is not
            // added twice.
            var name = Path.GetFileName(file);
            if (!_settings.CustomExcludedExe.Contains(name, StringComparer.OrdinalIgnoreCase))
                _settings.CustomExcludedExe.Add(name);
        }
        SaveSettings();
        RefreshAppsList();   // правила применятся со следующим подключением
    }

    private void RemoveApp_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string exe }) return;
        // Removes every case-insensitive match, then saves and refreshes.
        _settings.CustomExcludedExe.RemoveAll(x => x.Equals(exe, StringComparison.OrdinalIgnoreCase));
        SaveSettings();
        RefreshAppsList();
    }

    private void AppsClose_Click(object sender, System.Windows.RoutedEventArgs e) => CloseSheets();

    private void OpenUrl(string url, string missingHint)
    {
        url = url?.Trim() ?? "";
        // A null or blank URL shows the caller's hint instead.
        if (url.Length == 0) { HintText.Text = missingHint; return; }
        // The URL must be absolute HTTPS with a host in AllowedHosts, compared in lower case.
        // explorer.exe gets the absolute URI as a single argument.
        try
        {
            // config URLs come from outside, so only HTTPS pages on the
            // allowed hosts are opened.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                || parsed.Scheme != Uri.UriSchemeHttps
                || !AllowedHosts.Contains(parsed.Host.ToLowerInvariant()))
            { HintText.Text = "Ссылка не разрешена"; return; }

            // explorer.exe opens the default browser without ShellExecute.
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
                ArgumentList = { parsed.AbsoluteUri },
            });
        }
        catch (Exception ex) { HintText.Text = "Не удалось открыть ссылку: " + ex.Message; }
    }

    /// <summary>Личный кабинет: в нём покупка, тарифы и вход.</summary>
    private void CabinetBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The cabinet falls back to the site URL when it is not set.
        OpenUrl(string.IsNullOrWhiteSpace(_config.CabinetUrl) ? _config.SiteUrl : _config.CabinetUrl, "Ссылка на личный кабинет не настроена");
    }

    /// <summary>
    /// Static and concurrent because the static CheckVlessAsync writes it from pick checks. It is
    /// keyed by AutoPicker.Key.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _shownPing = new(StringComparer.Ordinal);

    /// <summary>
    /// The only hosts OpenUrl opens; comparison ignores case.
    /// </summary>
    private static readonly HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "vpn-site.example", "www.vpn-site.example",
        "vpn-store.example", "www.vpn-store.example",
        "t.me", "telegram.me",
    };

    // ---------------------------------------------------------------------
    // Импорт по ссылке, открытой браузером
    // ---------------------------------------------------------------------
    /// <summary>
    /// Ссылка импорта: проверяется, показывается подтверждение,
    /// и только после «Добавить» профиль попадает в список клиента.
    /// </summary>
    public void HandleImport(string link)
    {
        // The window is brought up before the link is checked.
        ShowFromTray();   // ссылку с браузера показываем поверх всех окон
        // A link ImportLink rejects shows its error text as the hint.
        var request = ImportLink.TryParse(link, out var error);
        if (request == null) { StatusText.Text = "Ссылка не принята"; HintText.Text = error; return; }
        // Adding reloads the lists, so imports are refused while connected.
        if (_connected) { StatusText.Text = "Сначала отключитесь"; HintText.Text = "Подключение активно: добавить профиль нельзя"; return; }

        // The request waits here until the user confirms or declines.
        _pendingImport = request;
        CloseSheets();
        ImportTitle.Text = "Добавить " + request.KindTitle + "?";
        ImportName.Text = request.DisplayName;
        ImportSheet.Visibility = System.Windows.Visibility.Visible;
    }

    private void ImportNo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _pendingImport = null;
        ImportSheet.Visibility = System.Windows.Visibility.Collapsed;
    }

    private async void ImportYes_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The request is taken and cleared first, so a second click cannot apply it twice.
        var request = _pendingImport;
        _pendingImport = null;
        ImportSheet.Visibility = System.Windows.Visibility.Collapsed;
        if (request == null) return;
        try
        {
            switch (request.Kind)
            {
                case ImportKind.Subscription:
                case ImportKind.Vless:
                    if (!_settings.Sources.Select(SubscriptionService.NormalizeSource)
                        .Contains(SubscriptionService.NormalizeSource(request.Payload)))
                        _settings.Sources.Add(request.Payload);
                    // Subscriptions and single VLESS links are stored as sources and show on the
                    // VLESS tab.
                    VlessTab.IsChecked = true;
                    SaveSettings();
                    await ReloadServersAsync();
                    StatusText.Text = $"Серверов в списке: {_vless.Count(i => i is not AutoServerItem)}";
                    break;
                case ImportKind.AmneziaWg:
                    // Same naming as AddConfirm_Click: the next free "AmneziaWG n".
                    int n = _awgProfiles.Count(i => i is not AutoServerItem) + 1;
                    while (File.Exists(Path.Combine(AwgStorePath, $"AmneziaWG {n}.conf")) || _awgProfiles.OfType<AwgProfile>().Any(p => p.Name == $"AmneziaWG {n}")) n++;
                    string name = $"AmneziaWG {n}";
                    var profile = AwgParser.Parse(request.Payload, name);
                    // An invalid config stops before anything is written.
                    if (profile == null) { HintText.Text = "Некорректный конфиг AmneziaWG"; return; }
                    Directory.CreateDirectory(AwgStorePath);
                    File.WriteAllText(Path.Combine(AwgStorePath, name + ".conf"), request.Payload);
                    _awgProfiles.Add(profile);
                    AwgTab.IsChecked = true;
                    SaveSettings();
                    ApplyUi();
                    StatusText.Text = "Добавлен профиль AmneziaWG";
                    break;
            }
        }
        catch (Exception ex) { HintText.Text = "Ошибка: " + ex.Message; }
    }

    /// <summary>Страница оплаты (открывается строго по кнопке пользователя).</summary>
    private void UpgradeButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenUrl(_config.UpgradeUrl, "Ссылка на оплату не настроена: укажите upgradeUrl в data\\app-config.json");
    }

    /// <summary>Сайт: полоса внизу и кнопка вкладки.</summary>
    private void SiteButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenUrl(_config.SiteUrl, "Ссылка на сайт не настроена: укажите siteUrl в data\\app-config.json");
    }

    private void PlanBadge_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenUrl(_config.TelegramUrl, "Ссылка на Telegram не настроена");
    }

    /// <summary>Кнопка канала в Telegram.</summary>
    private void TelegramButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenUrl(_config.TelegramUrl, "Ссылка на Telegram не настроена: укажите telegramUrl в data\\app-config.json");
    }

    private async void ConnectButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A click while connected always disconnects.
        if (_connected) { Disconnect(); return; }

        // Telegram proxies are opened in Telegram rather than connected.
        if (IsTg)
        {
            if (ServerList.SelectedItem is TgProxy proxy) OpenTgProxy(proxy);
            else { StatusText.Text = "Выберите прокси"; HintText.Text = "Выберите прокси из списка"; }
            return;
        }

        var selected = ServerList.SelectedItem as IServerItem;
        if (selected == null) { StatusText.Text = "Выберите сервер"; HintText.Text = "Нажмите «+» вверху, чтобы добавить подключение"; return; }

        // "Авто" → выбираем лучший сервер прямо сейчас и подключаемся к нему.
        bool viaAuto = selected is AutoServerItem;
        if (viaAuto)
        {
            // While _busy, an Auto pick or connect is already running.
            if (_busy) return;
            // A running ping pass is cancelled so it does not compete with the pick's checks.
            _pingCts?.Cancel();
            var picked = await ResolveAutoAsync();
            if (picked == null) { StatusText.Text = "Выберите сервер"; HintText.Text = "Нет серверов для автовыбора"; return; }
            selected = picked;
        }

        // Checked after Auto resolves, because the pick itself may be a server this client does
        // not support.
        if (selected is ServerProfile profile && !profile.Supported)
        { StatusText.Text = "Сервер не поддерживается"; HintText.Text = $"«{profile.Name}»: вариант {profile.ProtocolLabel} / {profile.Transport.ToUpperInvariant()} пока не поддерживается."; return; }

        // Selected-apps mode needs at least one program before a VLESS connection starts.
        if (selected is ServerProfile && _settings.Mode == TunnelMode.OnlySelected
            && _settings.CustomExcludedExe.Count == 0)
        {
            StatusText.Text = "Выберите приложения";
            HintText.Text = "В режиме «Только выбранные» добавьте хотя бы одно приложение";
            return;
        }

        // viaAuto tells ConnectAsync to record the session as made through Auto.
        await ConnectAsync(selected, viaAuto);
    }

    /// <summary>Переподключение на новый выбор из списка при живом подключении.</summary>
    private async Task SwitchAsync(IServerItem target)
    {
        // A second switch while one runs is ignored.
        if (_switching) return;
        _switching = true;
        var prev = _connectedItem;            // сервер текущего подключения
        try
        {
            if (target is ServerProfile unsupported && !unsupported.Supported)
            {
                HintText.Text = "«" + unsupported.Name + "» пока не поддерживается";
                // The list goes back to what is really connected: Auto when the session came
                // through it.
                if (prev != null) SelectQuietly(_connectedViaAuto ? _autoItem : prev);
                return;
            }
            StatusText.Text = "Переключение...";
            // Disconnect calls ApplyUi, so the target is selected again afterwards.
            Disconnect();
            SelectQuietly(target);
            // An Auto target picks a server now; a null pick leaves the client idle.
            var resolved = target is AutoServerItem ? await ResolveAutoAsync() : target;
            if (resolved == null)
            {
                SetState("Не подключено", "Подключить", _idleBrush, System.Windows.Media.Colors.MediumPurple);
                return;
            }
            await ConnectAsync(resolved, target is AutoServerItem);
        }
        finally { _switching = false; }
    }

    private async Task ConnectAsync(IServerItem selected, bool viaAuto = false)
    {
        // Для бесплатных серверов технические подробности ошибок не показываем.
        _hideDetails = selected is ServerProfile { IsFree: true };
        // The button is disabled and _busy set until the finally restores both.
        ConnectButton.IsEnabled = false;
        _busy = true;
        SetState("Подключение...", "Подождите", _busyBrush, System.Windows.Media.Colors.Orange);
        StartSpin();
        try
        {
            // Saves first so the current tabs and choices are on disk before connecting.
            SaveSettings();
            int? mixedPort = null;
            // Settings are copied to locals before Task.Run, so the worker thread reads a fixed
            // snapshot.
            SystemProxyMode systemProxyMode = _settings.SystemProxy;
            string vpnDns = _settings.VpnDns, directDns = _settings.DirectDns; bool useTun = _settings.UseTun;
            // The apps sheet may change the excluded programs meanwhile, so a copy goes along.
            List<string> customExe = new(_settings.CustomExcludedExe);
            // Сеть, процессы и запись конфигурации — вне UI-потока, иначе окно
            // замирает на них.
            await Task.Run(() =>
            {
                if (selected is ServerProfile server)
                {
                    // The mixed port is taken only for Set or Pac, and retried until it differs
                    // from the SOCKS port.
                    int socksPort = SingBoxRunner.FreePort();
                    if (systemProxyMode is SystemProxyMode.Set or SystemProxyMode.Pac)
                        do mixedPort = SingBoxRunner.FreePort(); while (mixedPort == socksPort);
                    // Fresh random credentials per connection, shared by both configs: 16 and 32
                    // hex characters.
                    string localUser = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
                    string localPass = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                    string xray = XrayConfigBuilder.Build(server, socksPort, localUser, localPass);
                    string main = ConfigBuilder.Build(socksPort, _exclusions, _settings.Mode, customExe,
                                               Path.Combine(SingBoxRunner.DataDir, "rule-sets"), localUser, localPass,
                                               mixedPort, vpnDns, directDns, useTun, server.Host);
                    // The runner gets both configs and ports; useTun is passed along too.
                    _runner.Start(xray, main, socksPort, mixedPort, useTun);
                }
                else if (selected is AwgProfile awg)
                {
                    _awg.Start(awg);
                }
            });
            // Даём маршрутам и порту подняться
            await Task.Delay(900);
            // The system proxy is applied only when a mixed port exists, and only if the runner is
            // still running after the 900 ms wait.
            if (mixedPort is int port)
            {
                if (!_runner.IsRunning) throw new InvalidOperationException("Локальный прокси остановился при запуске.");
                _systemProxy.Apply(systemProxyMode, port, _exclusions.DomainsDirect?.Suffix ?? new());
            }

            // State is set only after everything has started; on any failure _connected stays
            // false.
            _connected = true;
            _connectedItem = selected;
            _connectedViaAuto = viaAuto;
            StopSpin();
            StartPulse();
            SetState("Подключено", "Отключить", _onBrush, System.Windows.Media.Colors.LimeGreen);
            // An Auto session shows AutoPicker's label with the pick's ping; otherwise the server
            // title.
            HintText.Text = viaAuto ? AutoPicker.Label(selected, _autoItem.PickMs, false) : selected.Title;

            // The tabs are locked for the session; Disconnect unlocks them.
            AllTab.IsEnabled = VlessTab.IsEnabled = AwgTab.IsEnabled = TgTab.IsEnabled = false;
        }
        catch (Exception ex)
        {
            // Any failure undoes the start: the proxy is restored and both backends are stopped,
            // with errors ignored.
            RestoreSystemProxy();
            try { _runner.Stop(); _awg.Stop(); } catch { }
            StopSpin();
            SetState("Не подключено", "Подключить", _idleBrush, System.Windows.Media.Colors.MediumPurple);
            StatusText.Text = "Ошибка подключения";
            // Free servers get a generic message; others see the error cut to 200 characters.
            HintText.Text = _hideDetails ? "Не удалось подключиться. Попробуйте другой сервер."
                : ex.Message.Length > 200 ? ex.Message[..200] : ex.Message;
        }
        finally { ConnectButton.IsEnabled = true; _busy = false; SyncDesktop(); }
    }

    private void Disconnect()
    {
        // The proxy is restored before the backends stop. The state goes to disconnected even if
        // stopping throws.
        RestoreSystemProxy();
        try { _runner.Stop(); _awg.Stop(); } catch (Exception ex) { HintText.Text = ex.Message; }
        _connected = false;
        StopPulse();
        SetState("Не подключено", "Подключить", _idleBrush, System.Windows.Media.Colors.MediumPurple);
        HintText.Text = "";
        AllTab.IsEnabled = VlessTab.IsEnabled = AwgTab.IsEnabled = TgTab.IsEnabled = true;
        // ApplyUi runs after _connected is false, so it rewrites the caption and hint for the idle
        // state.
        ApplyUi();
    }

    /// <summary>
    /// Row model for the sources list. Index points into _settings.Sources and is what the edit and
    /// remove handlers read back.
    /// </summary>
    public sealed class SourceEntry
    {
        public int Index { get; init; }
        public string Display { get; init; } = "";
        public string Detail { get; init; } = "";
        public System.Windows.Visibility EditVisibility { get; init; } = System.Windows.Visibility.Collapsed;
    }
}
