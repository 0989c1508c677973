using System.Windows.Media;

namespace VpnClient;

public enum GarvebexDesktopPhase { Offline, Connecting, Online }

/// <summary>Кнопки страницы; имена приходят со страницы как есть, поэтому не переименовываются.</summary>
public enum GarvebexDesktopAction
{
    ToggleConnection,
    Vless, Awg, TelegramProxy,
    ExceptRussia, SelectedApps,
    Apps, Site, Telegram, Ping,
    AddSubscription, ManageSubscriptions, NetworkSettings, RefreshSubscription,
}

/// <summary>Строка списка серверов на странице. City is the row's second line (its subtitle).</summary>
public sealed record GarvebexDesktopServer(string Id, string Name, string City, string Ping, string? Note,
    Brush Flag, Brush PingColor, string? Country);

/// <summary>Всё, что страница показывает, одним снимком.</summary>
public sealed record GarvebexDesktopState(GarvebexDesktopPhase Phase, GarvebexDesktopAction Protocol, GarvebexDesktopAction Route,
    IReadOnlyList<GarvebexDesktopServer> Servers, string? SelectedServerId, string? Ip, string? Download, string? Upload,
    int AppCount, bool HasSubscription, string? Hint);
