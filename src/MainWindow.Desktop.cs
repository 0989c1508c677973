/*
 * Keeps the desktop view in step with the window's own state. InitDesktop wires the view's events
 * back to window handlers and starts a background dispatcher timer. Every tick samples the tunnel
 * interface's byte counters and, while the window is shown, calls SyncDesktop. SyncDesktop works
 * out the phase, rebuilds the server rows only when their text signature changes, and passes one
 * state record to Desktop.Render. RefreshIp runs once per phase or endpoint change, and a
 * generation counter lets only the newest lookup write the shown address. UpdatePresented slows
 * the timer and skips rendering while the window is hidden or minimized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VpnClient;

public partial class MainWindow
{
    /// <summary>
    /// Address shown in the view. _ipGeneration is incremented by every RefreshIp call, so a lookup
    /// that finishes after a newer one has started sees the mismatch and drops its result.
    /// </summary>
    private string? _ip;
    private int _ipGeneration;
    /// <summary>
    /// Last "phase|endpoint" string an IP refresh was started for. SyncDesktop compares against it
    /// so a lookup starts once per change, not on every tick.
    /// </summary>
    private string? _ipProfile;
    /// <summary>
    /// Connected flag as of the previous SyncDesktop. A change resets the speed baseline.
    /// </summary>
    private bool _wasOnline;
    private bool _busy;
    /// <summary>
    /// Byte counters and time of the previous speed sample. _down and _up hold the last formatted
    /// megabit-per-second rates.
    /// </summary>
    private long _lastRx, _lastTx;
    private DateTime _lastSample;
    private string? _down, _up;
    private System.Windows.Threading.DispatcherTimer? _desktopTimer;
    private bool _connected;
    /// <summary>
    /// Set per connection for free servers. It hides runner log lines and technical error text.
    /// </summary>
    private bool _hideDetails;
    /// <summary>
    /// True when the live session was started through the Auto entry. The selection handler uses it
    /// to decide whether picking Auto again means a switch.
    /// </summary>
    private bool _connectedViaAuto;
    /// <summary>
    /// Raised while code changes ServerList's selection, so the selection handler does not save
    /// that change as the user's choice.
    /// </summary>
    private bool _programmaticSelect;
    /// <summary>
    /// Time of the last ping pass. RunPingAsync compares it with AutoRecheck to throttle automatic
    /// passes.
    /// </summary>
    private DateTime _lastCheck;

    /// <summary>Radius of the window's rounded corners; none while maximized.</summary>
    private const double CornerRadiusPx = 28;

    /// <summary>
    /// Maps each row id to its server item, so an id coming back from the view can be turned into a
    /// ServerList selection. _desktopServers caches the built rows, and _desktopSignature holds the
    /// text they were built from.
    /// </summary>
    private readonly Dictionary<string, IServerItem> _desktopIds = new();
    private IReadOnlyList<GarvebexDesktopServer> _desktopServers = Array.Empty<GarvebexDesktopServer>();
    private string _desktopSignature = "";
    /// <summary>
    /// Starts true, so the timer renders until UpdatePresented first sees the window hidden or
    /// minimized.
    /// </summary>
    private bool _windowPresented = true;
    internal void UpdatePresented()
    {
        // A minimized window counts as not presented even though IsVisible stays true.
        bool isPresented = IsVisible && WindowState != System.Windows.WindowState.Minimized;
        // Only transitions act, so the repeated calls from OnStateChanged and IsVisibleChanged
        // cost nothing otherwise.
        if (isPresented == _windowPresented) return;
        _windowPresented = isPresented;

        // Nothing on screen needs fresh data while the window is unseen.
        if (_desktopTimer != null)
            _desktopTimer.Interval = TimeSpan.FromMilliseconds(isPresented ? 700 : 2000);
        Desktop?.Design?.SetPresented(isPresented);
        // On becoming visible the view renders at once instead of waiting up to one timer
        // interval.
        if (isPresented) SyncDesktop();
    }

    private void InitDesktop()
    {
        Desktop.ServerScreenChanged += visible =>
            VersionText.Visibility = visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // A light caption swaps the three caption ink resources and flattens the gradient stops to
        // one colour. Elements that take these keys as dynamic resources pick up the new brushes.
        Desktop.LightCaptionChanged += light =>
        {
            Resources["CaptionInk"] = new System.Windows.Media.SolidColorBrush(light ? System.Windows.Media.Color.FromRgb(36, 29, 56) : System.Windows.Media.Color.FromRgb(226, 232, 240));
            Resources["CaptionMutedInk"] = new System.Windows.Media.SolidColorBrush(light ? System.Windows.Media.Color.FromRgb(81, 68, 96) : System.Windows.Media.Color.FromRgb(180, 171, 191));
            Resources["CaptionConnectedInk"] = new System.Windows.Media.SolidColorBrush(light ? System.Windows.Media.Color.FromRgb(8, 118, 87) : System.Windows.Media.Color.FromRgb(110, 231, 183));
            // The caption row lies on RootGrid's gradient: light takes the page's light background.
            Stop1.Color = light ? System.Windows.Media.Color.FromRgb(243, 244, 247) : System.Windows.Media.Color.FromRgb(30, 27, 46);
            Stop2.Color = light ? System.Windows.Media.Color.FromRgb(243, 244, 247) : System.Windows.Media.Color.FromRgb(36, 27, 58);
            Stop3.Color = light ? System.Windows.Media.Color.FromRgb(243, 244, 247) : System.Windows.Media.Color.FromRgb(15, 23, 42);
        };
        Desktop.ActionRequested += DesktopAction;
        // An id with no mapping leaves the selection as it is, but the view is still re-rendered
        // so it shows the real selection.
        Desktop.ServerSelected += id =>
        {
            if (_desktopIds.TryGetValue(id, out var item)) ServerList.SelectedItem = item;
            SyncDesktop();
        };
        // Background priority keeps ticks behind input and layout work on the UI thread.
        _desktopTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(700) };
        _desktopTimer.Tick += (_, _) =>
        {
            // Speed is a rate (a delta against the previous sample), so it has
            // to keep being sampled even while the window is not shown.
            SampleSpeed();
            if (_windowPresented) SyncDesktop();
        };
        _desktopTimer.Start();

        IsVisibleChanged += (_, _) => UpdatePresented();

        // ProcessTuning.ApplyToSelf runs on every activation change and once at start.
        Activated += (_, _) => ProcessTuning.ApplyToSelf();
        Deactivated += (_, _) => ProcessTuning.ApplyToSelf();
        ProcessTuning.ApplyToSelf();
        SyncDesktop();
    }

    private static string ItemId(IServerItem item) => item switch
    {
        AutoServerItem => "auto",
        ServerProfile s => $"v:{s.Uuid}@{s.Host}:{s.Port}/{s.Sni}".ToLowerInvariant(),
        AwgProfile a => $"a:{a.TunnelName}",
        TgProxy t => $"t:{t.Link}",
        _ => $"x:{item.Title}",
    };

    /// <summary>Routes an action of the desktop view to the matching window handler.</summary>
    private void DesktopAction(GarvebexDesktopAction action)
    {
        // Here "busy" means the protocol and mode may not change. Any live or starting connection
        // blocks them, while the toggle only waits out _busy.
        bool busy = _connected || _busy;
        switch (action)
        {
            case GarvebexDesktopAction.ToggleConnection:
                // The toggle is ignored while a connect or Auto pick is running, so a second click
                // cannot start a parallel attempt.
                if (!_busy) ConnectButton_Click(this, new System.Windows.RoutedEventArgs());
                break;
            case GarvebexDesktopAction.Vless:
            case GarvebexDesktopAction.Awg:
            case GarvebexDesktopAction.TelegramProxy:
                if (busy) HintText.Text = "Сначала отключитесь"; else
                {
                    (action == GarvebexDesktopAction.Awg ? AwgTab : action == GarvebexDesktopAction.TelegramProxy ? TgTab : VlessTab).IsChecked = true;
                    SaveSettings();
                }
                break;
            case GarvebexDesktopAction.ExceptRussia:
            case GarvebexDesktopAction.SelectedApps:
                if (busy) HintText.Text = "Сначала отключитесь"; else
                {
                    (action == GarvebexDesktopAction.ExceptRussia ? ModeExceptTab : ModeOnlyTab).IsChecked = true;
                    SaveSettings();
                }
                break;
            case GarvebexDesktopAction.Apps:
                AppsButton_Click(this, new System.Windows.RoutedEventArgs());
                break;
            case GarvebexDesktopAction.Site:
                SiteButton_Click(this, new System.Windows.RoutedEventArgs());
                break;
            case GarvebexDesktopAction.Telegram:
                TelegramButton_Click(this, new System.Windows.RoutedEventArgs());
                break;
            case GarvebexDesktopAction.Ping:
                _ = RunPingAsync(userAsked: true);
                break;
            case GarvebexDesktopAction.AddSubscription:
                PlusBtn_Click(this, new System.Windows.RoutedEventArgs());
                break;
            case GarvebexDesktopAction.ManageSubscriptions:
                SourcesBtn_Click(this, new System.Windows.RoutedEventArgs());
                break;
            case GarvebexDesktopAction.NetworkSettings:
                OpenNetworkSettings();
                break;
            case GarvebexDesktopAction.RefreshSubscription:
                RefreshBtn_Click(this, new System.Windows.RoutedEventArgs());
                break;
        }
        // Re-renders after every action so the view shows the handler's changes without waiting
        // for a tick.
        SyncDesktop();
    }

    private void SyncDesktop()
    {
        if (Desktop == null) return;
        bool online = _connected;
        // On each online or offline change the speed baseline resets. _lastRx at 0 also makes
        // SampleSpeed only record a baseline on its first sample of the new session.
        if (online != _wasOnline)
        {
            _wasOnline = online;
            // Speed is a rate: a fresh connection shares no baseline with
            // whatever the previous one counted, so never carry a delta across.
            _lastRx = _lastTx = 0;
            _down = _up = null;
        }
        string status = StatusText.Text ?? "";
        // Besides _busy, a status text starting with the connecting or switching prefix counts as
        // connecting, which covers stretches when _busy is false.
        bool busy = _busy || (!online && (status.StartsWith("Подключение") || status.StartsWith("Переключение")));
        var phase = online ? GarvebexDesktopPhase.Online : busy ? GarvebexDesktopPhase.Connecting : GarvebexDesktopPhase.Offline;
        string? endpoint = online ? _connectedItem?.PingEndpoint?.Host : null;
        // Example: Online with endpoint example.org gives "Online|example.org"; Offline gives
        // "Offline|".
        string profile = phase + "|" + endpoint;
        if (_ipProfile != profile)
        {
            _ipProfile = profile;
            RefreshIp(phase, endpoint);
        }
        var items = ServerList.Items.Cast<IServerItem>().ToList();
        var selected = ServerList.SelectedItem as IServerItem;
        // The signature covers id, title, subtitle and ping text of every row. A ping update or a
        // reload rebuilds the rows, while quiet ticks reuse _desktopServers.
        string signature = string.Join("|", items.Select(i => $"{ItemId(i)}~{i.Title}~{i.Subtitle}~{i.PingText}"));
        if (signature != _desktopSignature)
        {
            _desktopSignature = signature; _desktopIds.Clear();
            var built = new List<GarvebexDesktopServer>();
            foreach (var item in items)
            {
                var id = ItemId(item);
                // A duplicate id keeps only its first item, so the view gets one row per id.
                if (_desktopIds.ContainsKey(id)) continue;
                _desktopIds[id] = item;
                var ping = string.IsNullOrWhiteSpace(item.PingText) ? "—" : item.PingText!;
                var title = item is AwgProfile ? TitleClean.ForServerList(item.Title) : item.Title;
                built.Add(new(id, title, item.Subtitle ?? "", ping, null, item.FlagBrush, item.PingBrush,
                    item is AutoServerItem ? "auto" : ServerNames.CountryOf(item)));
            }
            _desktopServers = built;
        }
        // For the plain idle, connected, connecting, switching or empty status only the hint is
        // shown. Any other status is shown, joined to the hint by a dot when there is one.
        string? notice = (status is "Не подключено" or "Подключено" or "Подключение..." or "Переключение..." or "")
            ? HintText.Text : string.IsNullOrWhiteSpace(HintText.Text) ? status : $"{status} · {HintText.Text}";
        // While online, a hint equal to the connected server's title is dropped, since the row
        // already shows it.
        if (online && notice == _connectedItem?.Title) notice = "";
        // In selected-apps mode only the user's programs count; otherwise the default Windows
        // exclusions are added.
        int appCount = ModeOnlyTab.IsChecked == true ? _settings.CustomExcludedExe.Count
            : _settings.CustomExcludedExe.Count + _exclusions.WindowsApps.Count;
        var protocol = IsAwg ? GarvebexDesktopAction.Awg : IsTg ? GarvebexDesktopAction.TelegramProxy : GarvebexDesktopAction.Vless;
        var mode = ModeOnlyTab.IsChecked == true ? GarvebexDesktopAction.SelectedApps : GarvebexDesktopAction.ExceptRussia;
        // The address is withheld while connecting, and speeds are sent only while online.
        Desktop.Render(new GarvebexDesktopState(phase, protocol, mode,
            _desktopServers, selected is null ? null : ItemId(selected),
            phase == GarvebexDesktopPhase.Connecting ? null : _ip, online ? _down : null, online ? _up : null,
            appCount, _settings.Sources.Count > 0,
            string.IsNullOrWhiteSpace(notice) ? null : notice));
    }

    /// <summary>
    /// Async void and fired from SyncDesktop: its only output is _ip, which the next render picks
    /// up. Connecting just clears the address, Online resolves the server's endpoint host, and
    /// Offline asks IpService for the public address.
    /// </summary>
    private async void RefreshIp(GarvebexDesktopPhase phase, string? endpoint)
    {
        // The generation is taken before any await. A later call raises it, and this call then
        // stops writing.
        int gen = ++_ipGeneration;
        _ip = null;
        if (phase == GarvebexDesktopPhase.Connecting) return;
        if (phase == GarvebexDesktopPhase.Online)
        {
            // An online phase with no endpoint host leaves the address empty.
            if (string.IsNullOrWhiteSpace(endpoint)) return;
            // An IP server needs no lookup at all.
            if (System.Net.IPAddress.TryParse(endpoint, out var literal)) { _ip = literal.ToString(); return; }
            try
            {
                // Bounded, like the public-IP service: a resolve that hangs
                // must not keep running in the background.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                // The 4-second token bounds the resolve. A socket error or a timeout leaves _ip
                // null.
                var addrs = await System.Net.Dns.GetHostAddressesAsync(endpoint, timeout.Token);
                // Only the newest call may write, so an answer arriving after a phase change is
                // dropped.
                if (gen == _ipGeneration) _ip = addrs.FirstOrDefault()?.ToString();
            }
            catch (System.Net.Sockets.SocketException) { } catch (OperationCanceledException) { }
            return;
        }
        // The real public address, retried a few times while the route settles.
        await Task.Delay(600);
        // After a 600 ms pause there are up to three queries 1.5 s apart. Each checks the
        // generation, so a newer call ends the loop.
        for (int attempt = 0; attempt < 3 && gen == _ipGeneration; attempt++)
        {
            var found = await IpService.GetAsync();
            if (gen != _ipGeneration) return;
            if (found != null) { _ip = found; return; }
            await Task.Delay(1500);
        }
    }

    /// <summary>
    /// Computes megabits per second from the interface byte counters. Example: 2,500,000 more bytes
    /// received over 0.7 s gives 2,500,000 × 8 / 0.7 / 1,000,000 ≈ 28.6, shown as "28.6". Any
    /// exception is swallowed, and the next tick tries again.
    /// </summary>
    private void SampleSpeed()
    {
        if (!_connected) return;
        try
        {
            // An AmneziaWG connection is sampled on the interface named after its tunnel; every
            // other connection uses the interface named "VelroVia".
            var name = (_connectedItem as AwgProfile)?.TunnelName ?? "VelroVia";
            var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Name == name);
            // If no interface has that name, the previous rates are left as they are.
            if (nic == null) return;
            var s = nic.GetIPStatistics();
            var now = DateTime.UtcNow;
            // The first sample after a reset only records a baseline.
            if (_lastSample != default && _lastRx > 0)
            {
                double sec = (now - _lastSample).TotalSeconds;
                // Intervals of 0.2 s or less compute no rate but still move the baseline below.
                if (sec > 0.2)
                {
                    _down = ((s.BytesReceived - _lastRx) * 8 / sec / 1_000_000).ToString("0.0");
                    _up = ((s.BytesSent - _lastTx) * 8 / sec / 1_000_000).ToString("0.0");
                }
            }
            // The baseline always moves to this sample, even when no rate was computed.
            _lastRx = s.BytesReceived; _lastTx = s.BytesSent; _lastSample = now;
        }
        catch { }
    }
}
