using System.Text.Json;
using System.Text.Json.Serialization;

namespace VpnClient;

/// <summary>Настройки пользователя.</summary>
public sealed class AppSettings
{
    public TunnelMode Mode { get; set; }
    public VpnProtocol Protocol { get; set; }
    public SystemProxyMode SystemProxy { get; set; }
    public string? SelectedServer { get; set; }
    public bool AutoServer { get; set; }
    public string? LastAutoServer { get; set; }
    /// <summary>
    /// Null means no stored value, unlike the list fields, which start empty.
    /// </summary>
    public Dictionary<string, string>? TgHosts { get; set; }
    public string SubscriptionUrl { get; set; } = "";
    public List<string> Sources { get; set; } = [];
    public List<string> TgSources { get; set; } = [];
    public List<string> CustomExcludedExe { get; set; } = [];
    /// <summary>
    /// The TUN path is on unless the user turns it off.
    /// </summary>
    public bool UseTun { get; set; } = true;
    public string VpnDns { get; set; } = YandexDns.Primary;
    /// <summary>
    /// NormalizeDirect accepts any non-blank value after trimming, not only Choices; null or blank
    /// falls back to the Yandex primary.
    /// </summary>
    public string DirectDns { get; set; } = YandexDns.Primary;
}

/// <summary>Глобальный список DNS-серверов на выбор.</summary>
public static class YandexDns
{
    /// <summary>Предпочитаемый DNS-сервер в списке (Yandex).</summary>
    public const string Primary = "77.88.8.8";
    /// <summary>Резервный Yandex.</summary>
    public const string Secondary = "77.88.8.1";

    /// <summary>Весь выпадающий список DNS: Yandex, Cloudflare, Google, Quad9.</summary>
    public static readonly string[] Choices = new[]
    {
        "77.88.8.8",        // Yandex основной
        "77.88.8.1",        // Yandex резервный
        "1.1.1.1",          // Cloudflare
        "1.0.0.1",          // Cloudflare резервный
        "8.8.8.8",          // Google основной
        "8.8.4.4",          // Google резервный
        "9.9.9.9",          // Quad9 основной
        "149.112.112.112",  // Quad9 резервный
    };

    /// <summary>Для поля DNS внутри VPN: что в списке — иначе Yandex.</summary>
    public static string NormalizeVpn(string? v) =>
        Array.IndexOf(Choices, (v ?? "").Trim()) >= 0 ? v!.Trim() : Primary;

    /// <summary>Резолв доменов мимо VPN: если поле пустое — подставляем Yandex.</summary>
    public static string NormalizeDirect(string? v) =>
        string.IsNullOrWhiteSpace(v) ? Primary : v.Trim();
}
