using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace VpnClient;

/// <summary>Прокси MTProto для Telegram: открывается в Telegram, VPN для него не нужен.</summary>
public sealed class TgProxy : IServerItem, INotifyPropertyChanged
{
    public string Link { get; init; } = "";
    public string Name { get; init; } = "";
    public string Server { get; init; } = "";
    public int Port { get; init; }

    public string Title => TitleClean.Strip(Name);
    public string Subtitle => $"{Server}:{Port}";
    public string Badge => "MTProto";
    public double CardOpacity => 1.0;
    public Visibility SubtitleVisibility => Visibility.Visible;
    public Visibility BadgeVisibility => Visibility.Visible;
    public Brush FlagBrush => CardArt.Flag(Name);
    public Brush AccentBrush => CardArt.Accent(Name);
    public string PingText => PingService.Text(Server, Port);
    public Brush PingBrush => PingService.BrushFor(Server, Port);
    public (string Host, int Port)? PingEndpoint => (Server, Port);

    public event PropertyChangedEventHandler? PropertyChanged;

    public void NotifyPing()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingBrush)));
    }

    public override string ToString() => Title;
}

public static class TgProxyParser
{
    /// <summary>tg://proxy?server=…&amp;port=…&amp;secret=… or the same on https://t.me/proxy; else null.</summary>
    public static TgProxy? Parse(string link, string name)
    {
        var l = (link ?? "").Trim();
        int q = l.IndexOf('?');
        if (q < 0) return null;
        var head = l[..q].TrimEnd('/');
        if (!head.Equals("tg://proxy", StringComparison.OrdinalIgnoreCase) && !head.Equals("https://t.me/proxy", StringComparison.OrdinalIgnoreCase))
            return null;
        var query = ProxyLinks.Query(l[(q + 1)..].Split('#')[0]);
        if (!query.TryGetValue("server", out var server) || Uri.CheckHostName(server) == UriHostNameType.Unknown) return null;
        if (!query.TryGetValue("port", out var p) || !int.TryParse(p, out var port) || port is < 1 or > 65535) return null;
        if (!query.TryGetValue("secret", out var secret) || secret.Length == 0) return null;
        return new TgProxy { Link = l, Name = string.IsNullOrWhiteSpace(name) ? server : name.Trim(), Server = server, Port = port };
    }
}
