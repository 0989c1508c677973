using System.Windows;
using System.Windows.Media;

namespace VpnClient;

/// <summary>
/// Одна строка списка серверов: VLESS-сервер, профиль AmneziaWG, «Авто» или прокси Telegram.
/// </summary>
public interface IServerItem
{
    string Title { get; }
    string Subtitle { get; }
    string Badge { get; }
    double CardOpacity { get; }
    Visibility SubtitleVisibility { get; }
    Visibility BadgeVisibility { get; }
    Brush FlagBrush { get; }
    Brush AccentBrush { get; }
    string PingText { get; }
    Brush PingBrush { get; }
    /// <summary>Ключ кэша пинга; null, когда у строки нет своего адреса.</summary>
    (string Host, int Port)? PingEndpoint { get; }
    void NotifyPing();
}
