/*
 * Describes one AmneziaWG server as a card in the server list. The text and brush properties are
 * derived from Name and Endpoint through ServerNames and CardArt. Ping text and colour come from
 * PingService, which is looked up by host alone with port 0. After the ping cache changes,
 * NotifyPing must be called so that bindings re-read those two values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace VpnClient;

/// <summary>
/// Параметры одного AmneziaWG-сервера.
/// </summary>
public sealed class AwgProfile : IServerItem, INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    public string Endpoint { get; init; } = "";   // host:port, например "198.51.100.7:51820"
    public string RawConfig { get; init; } = "";
    public string TunnelName { get; init; } = "";
    /// <summary>
    /// ServerNames.SplitEndpoint is called twice, once for the host and once for the port. The
    /// isAwg flag is passed so Display can handle this card as AmneziaWG.
    /// </summary>
    public string DisplayName => ServerNames.Display(Name, ServerNames.SplitEndpoint(Endpoint).Host, ServerNames.SplitEndpoint(Endpoint).Port, isAwg: true);
    public string Title => DisplayName;
    public string Subtitle => Endpoint;
    public string Badge => "AmneziaWG";
    public double CardOpacity => 1.0;
    public Visibility SubtitleVisibility => Visibility.Visible;
    public Visibility BadgeVisibility => Visibility.Visible;
    public Brush FlagBrush => CardArt.Flag(DisplayName);
    public Brush AccentBrush => CardArt.Accent(DisplayName);

    /// <summary>Ключ кэша пинга: host из Endpoint, без порта (ICMP не имеет порта).</summary>
    public (string Host, int Port)? PingEndpoint
    {
        get
        {
            var ep = Endpoint.Trim();
            if (ep.Length == 0) return null;
            string host;
            // A bracketed IPv6 endpoint such as "[2001:db8::1]:51820" yields "2001:db8::1". If the
            // closing bracket is missing, there is no ping key.
            if (ep.StartsWith('['))
            {
                int close = ep.IndexOf(']');
                if (close < 0) return null;
                host = ep.Substring(1, close - 1);
            }
            else
            {
                int c = ep.LastIndexOf(':');
                host = c > 0 ? ep.Substring(0, c) : ep;
            }
            // The port is always 0, so PingService keys AmneziaWG cards by host only. An empty
            // host, as in "[]:51820", gives null.
            return host.Length > 0 ? (host, 0) : null;
        }
    }

    /// <summary>
    /// With no ping key, the text is empty and the brush is gray.
    /// </summary>
    public string PingText => PingEndpoint is { } ep ? PingService.Text(ep.Host, ep.Port) : "";
    public Brush PingBrush => PingEndpoint is { } ep ? PingService.BrushFor(ep.Host, ep.Port) : Brushes.Gray;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Вызвать после смены кэша пинга — PingText/PingBrush перечитаются.</summary>
    public void NotifyPing()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingBrush)));
    }

    public override string ToString() => Name + "  (" + Endpoint + ")";
}
