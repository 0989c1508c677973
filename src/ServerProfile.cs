/*
 * Describes one proxy server from a subscription: VLESS, VMess, Trojan, Shadowsocks or Hysteria2,
 * as a positional record with init-only extras. Supported checks the protocol, transport, security
 * and a few flags, and its result drives Subtitle, Badge and CardOpacity. IsFree entries are group
 * headers and show only their name. Ping values are read from PingService by (Host, Port).
 * NotifyPing raises change events so bindings pick up new ping values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace VpnClient;

/// <summary>
/// Единичный VLESS-сервер, полученный из подписки.
/// </summary>
public sealed record ServerProfile(
    string Name,
    string Host,
    int Port,
    string Uuid,
    string Flow,
    string Sni,
    string PublicKey,
    string ShortId,
    string Fingerprint) : IServerItem, INotifyPropertyChanged
{
    /// <summary>
    /// Признак записи вида «подписка N из M» — не подключается, отображается как заголовок группы.
    /// </summary>
    public bool IsFree { get; init; }

    /// <summary>
    /// With these defaults, a profile that sets only the positional values is VLESS over TCP with
    /// Reality, so Supported also requires a PublicKey.
    /// </summary>
    public string Transport { get; init; } = "tcp";
    public string Security { get; init; } = "reality";
    public string Path { get; init; } = "";
    public string HostHeader { get; init; } = "";
    public string Mode { get; init; } = "";
    public string Pqv { get; init; } = "";

    /// <summary>«vless» (по умолчанию), «vmess», «trojan», «ss» (ShadowSocks), «hy2» (Hysteria2).</summary>
    public string Protocol { get; init; } = "vless";

    /// <summary>Пароль для Trojan/Shadowsocks/Hysteria2.</summary>
    public string Password { get; init; } = "";

    /// <summary>
    /// Ключ дедупа «профиль − флаг исключения»: оригинал и его ручной дубль — ОДИН сервер.
    /// </summary>
    public string DedupKey =>
        $"{Protocol}:{Uuid}{Password}@{Host}:{Port}/{Transport}/{Security}/{Sni}/{PublicKey}"
            .ToLowerInvariant();

    /// <summary>Метод шифрования Shadowsocks.</summary>
    public string Method { get; init; } = "";

    /// <summary>VMess alterId.</summary>
    public int AlterId { get; init; } = 0;

    /// <summary>ALPN (через запятую).</summary>
    public string Alpn { get; init; } = "";

    public bool AllowInsecure { get; init; } = false;

    /// <summary>gRPC serviceName.</summary>
    public string ServiceName { get; init; } = "";

    /// <summary>headerType.</summary>
    public string HeaderType { get; init; } = "";

    /// <summary>KCP seed.</summary>
    public string Seed { get; init; } = "";

    /// <summary>XHTTP extra.</summary>
    public string Extra { get; init; } = "";

    /// <summary>spiderX (spx).</summary>
    public string SpiderX { get; init; } = "";

    /// <summary>Hysteria2 obfs params.</summary>
    public string Obfs { get; init; } = "";

    private static readonly HashSet<string> KnownProtocols =
        new(StringComparer.OrdinalIgnoreCase) { "vless", "vmess", "trojan", "ss", "hy2" };

    private static readonly HashSet<string> KnownTransports =
        new(StringComparer.OrdinalIgnoreCase) { "tcp", "raw", "ws", "grpc", "httpupgrade", "xhttp", "splithttp", "kcp", "mkcp", "hysteria" };

    public bool Supported
    {
        get
        {
            // Both sets ignore case, so "WS" and "ws" are both accepted. A transport outside the
            // set, such as "quic", makes the profile unsupported.
            if (!KnownProtocols.Contains(Protocol) || !KnownTransports.Contains(Transport))
                return false;
            // Any Obfs value, and below any AllowInsecure, rejects the profile before the protocol
            // checks run.
            if (!string.IsNullOrEmpty(Obfs))
                return false;
            if (AllowInsecure)
                return false;
            if (Protocol.Equals("vless", StringComparison.OrdinalIgnoreCase))
            {
                // VLESS must declare a security layer: an empty value or "none" is rejected here.
                if (string.IsNullOrEmpty(Security) || Security.Equals("none", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // Hysteria2 is decided by the password alone; its Security value, "reality" by
            // default, is never examined.
            if (Protocol.Equals("hy2", StringComparison.OrdinalIgnoreCase))
                return !string.IsNullOrEmpty(Password);
            // Reality is accepted only for VLESS with a public key, so a Trojan entry with
            // security "reality" is unsupported.
            if (Security.Equals("reality", StringComparison.OrdinalIgnoreCase))
                return !string.IsNullOrEmpty(PublicKey) && Protocol.Equals("vless", StringComparison.OrdinalIgnoreCase);
            // Every other case must use an empty value, "none" or "tls". VLESS reaches here only
            // with "tls", since empty and "none" were rejected above.
            return string.IsNullOrEmpty(Security)
                || Security.Equals("none", StringComparison.OrdinalIgnoreCase)
                || Security.Equals("tls", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// This match is case-sensitive, unlike the protocol set. Any other spelling falls through to
    /// the upper-casing branch.
    /// </summary>
    public string ProtocolLabel => Protocol switch
    {
        "vless" => "VLESS",
        "vmess" => "VMESS",
        "trojan" => "TROJAN",
        "ss" => "SS",
        "hy2" => "HY2",
        _ => Protocol.ToUpperInvariant()
    };

    public string Title => TitleClean.Strip(Name);

    /// <summary>
    /// Unsupported servers keep their address but get a Russian marker appended, for example
    /// "host:443 · пока не поддерживается".
    /// </summary>
    public string Subtitle => IsFree
        ? ""
        : Supported
            ? $"{Host}:{Port}"
            : $"{Host}:{Port} · пока не поддерживается";

    /// <summary>
    /// An unsupported server shows its transport in upper case, for example "WS", instead of the
    /// protocol label.
    /// </summary>
    public string Badge => IsFree ? "" : Supported ? ProtocolLabel : Transport.ToUpperInvariant();

    public Visibility SubtitleVisibility => IsFree ? Visibility.Collapsed : Visibility.Visible;
    public Visibility BadgeVisibility => IsFree ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// No isAwg argument is passed here, unlike AmneziaWG cards, so Display uses its default for
    /// it.
    /// </summary>
    public string DisplayName => ServerNames.Display(Name, Host, Port);
    public Brush FlagBrush => CardArt.Flag(DisplayName);
    public Brush AccentBrush => CardArt.Accent(DisplayName);

    /// <summary>Текст пинга ("47 ms" / "…" / "—"). Привязано к PingService — авто-обновляется.</summary>
    public string PingText => PingService.Text(Host, Port);

    /// <summary>Цвет бейджа (по диапазону). Привязано к PingService — авто-обновляется.</summary>
    public Brush PingBrush => PingService.BrushFor(Host, Port);

    /// <summary>Ключ кэша пинга (host:port). Нужно, чтобы сервисы пинга знали, какие карточки решили пинговать.</summary>
    public (string Host, int Port)? PingEndpoint => (Host, Port);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Вызвать после смены кэша пинга — PingText/PingBrush перечитаются.</summary>
    public void NotifyPing()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingBrush)));
    }

    /// <summary>
    /// Unsupported cards are drawn at half opacity.
    /// </summary>
    public double CardOpacity => Supported ? 1.0 : 0.5;

    /// <summary>
    /// Header entries print only their name, because they have no usable address.
    /// </summary>
    public override string ToString() =>
        IsFree ? Name : $"{Name}  ({Host}:{Port})";
}
