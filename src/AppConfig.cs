/*
 * Reads optional app settings from app-config.json in SingBoxRunner.DataDir, falling back to
 * built-in defaults.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VpnClient;

public sealed class AppConfig
{
    public static AppConfig Load()
    {
        try
        {
            var path = Path.Combine(SingBoxRunner.DataDir, "app-config.json");
            // A missing file, read error, malformed JSON or a literal null all yield a default
            // instance. Keys absent from the file keep their property initializers.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path)) ?? new AppConfig();
        }
        catch { }
        return new AppConfig();
    }

    /// <summary>
    /// JSON names are fixed by the attributes, so renaming a property does not change the file
    /// format.
    /// </summary>
    [JsonPropertyName("freeSubscriptionUrl")] public string FreeSubscriptionUrl { get; set; } = "";
    [JsonPropertyName("upgradeUrl")] public string UpgradeUrl { get; set; } = "";
    [JsonPropertyName("telegramProxies")] public List<TgProxyEntry> TelegramProxies { get; set; } = new();
    [JsonPropertyName("siteUrl")] public string SiteUrl { get; set; } = "https://vpn-site.example";
    [JsonPropertyName("cabinetUrl")] public string CabinetUrl { get; set; } = "";
    [JsonPropertyName("telegramUrl")] public string TelegramUrl { get; set; } = "https://t.me/vpn_example";
    [JsonPropertyName("freeServers")] public List<string> FreeServers { get; set; } = new();
    [JsonPropertyName("freeSpeedLabel")] public string FreeSpeedLabel { get; set; } = "ограниченная скорость";
}
