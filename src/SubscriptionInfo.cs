using System.Globalization;

namespace VpnClient;

/// <summary>
/// Срок и трафик подписки из заголовка subscription-userinfo
/// ("upload=1; download=2; total=3; expire=1750464000"). Zero means not set.
/// </summary>
public sealed class SubscriptionInfo
{
    public long Upload { get; init; }
    public long Download { get; init; }
    public long Total { get; init; }
    public long ExpireUnix { get; init; }

    public bool HasExpire => ExpireUnix > 0;
    public bool Expired => HasExpire && ExpireUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Null when the header is absent or names none of the four fields.</summary>
    public static SubscriptionInfo? Parse(string? header)
    {
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (header ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
            // Some panels send fractions ("expire=1750464000.0"); the whole part is kept.
            if (kv.Length == 2 && decimal.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 && v < long.MaxValue)
                values[kv[0]] = (long)v;
        }
        if (!new[] { "upload", "download", "total", "expire" }.Any(values.ContainsKey)) return null;
        long Get(string k) => values.TryGetValue(k, out var v) ? v : 0;
        return new SubscriptionInfo { Upload = Get("upload"), Download = Get("download"), Total = Get("total"), ExpireUnix = Get("expire") };
    }

    /// <summary>"до 21.06", or that the subscription has ended; empty without a term.</summary>
    public string DaysText()
    {
        if (!HasExpire) return "";
        if (Expired) return "подписка закончилась";
        return "до " + DateTimeOffset.FromUnixTimeSeconds(ExpireUnix).ToLocalTime().ToString("dd.MM", CultureInfo.InvariantCulture);
    }

    /// <summary>Used of total, for example "12.5 ГБ из 100 ГБ"; empty without a total.</summary>
    public string TrafficText() => Total > 0 ? $"{Gb(Upload + Download)} из {Gb(Total)}" : "";

    static string Gb(long bytes) => (bytes / 1073741824.0).ToString("0.#", CultureInfo.InvariantCulture) + " ГБ";
}
