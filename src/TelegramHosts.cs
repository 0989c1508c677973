using System.Text.Json;
using System.Text.RegularExpressions;

namespace VpnClient;

/// <summary>
/// Адреса прокси Telegram из манифеста обновлений: рядом с частью "windows" лежит
/// "telegramHosts": { "id": "host" }. Так адрес прокси меняется без новой версии.
/// </summary>
public static class TelegramHosts
{
    /// <summary>id → host; null when the manifest or its map is absent or malformed.</summary>
    public static Dictionary<string, string>? Parse(string? manifestJson)
    {
        if (string.IsNullOrWhiteSpace(manifestJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(manifestJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("telegramHosts", out var map) || map.ValueKind != JsonValueKind.Object) return null;
            var hosts = new Dictionary<string, string>();
            foreach (var p in map.EnumerateObject())
            {
                var host = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()!.Trim() : "";
                if (Uri.CheckHostName(host) == UriHostNameType.Unknown) return null;
                hosts[p.Name] = host;
            }
            return hosts;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The link with its server replaced by the host stored for that id; unchanged otherwise.</summary>
    public static string Apply(string link, string id, IReadOnlyDictionary<string, string>? hosts)
    {
        if (hosts == null || string.IsNullOrEmpty(id) || !hosts.TryGetValue(id, out var host)) return link;
        return Regex.Replace(link, @"([?&]server=)[^&#]*", m => m.Groups[1].Value + Uri.EscapeDataString(host), RegexOptions.IgnoreCase);
    }
}
