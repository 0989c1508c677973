using System.Net.Http;
using System.Text;

namespace VpnClient;

/// <summary>Подписки: загрузка списка серверов, ссылки awg:// и сравнение источников.</summary>
public static class SubscriptionService
{
    public const int MaxBodyBytes = 4 * 1024 * 1024;
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    static readonly HttpClient Http = new() { DefaultRequestHeaders = { { "User-Agent", "VelroVia" } } };

    public sealed record Content(List<ServerProfile> Servers, List<AwgProfile> Awg, SubscriptionInfo? Info);

    /// <summary>A VLESS link, as the shared free-server list holds them; anything else gives null.</summary>
    public static ServerProfile? ParseVless(string link) =>
        link.StartsWith("vless://", StringComparison.OrdinalIgnoreCase) ? ProxyLinks.ParseAny(link) : null;

    /// <summary>
    /// The form sources are compared in: trimmed, and for web addresses the scheme and host
    /// lowercased, the default port and the fragment dropped. Path and query keep their case.
    /// </summary>
    public static string NormalizeSource(string s)
    {
        var t = (s ?? "").Trim();
        if (Uri.TryCreate(t, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.PathAndQuery, UriFormat.UriEscaped);
        return t;
    }

    public static bool IsAwgLine(string s) => (s ?? "").TrimStart().StartsWith("awg://", StringComparison.OrdinalIgnoreCase);

    /// <summary>awg://BASE64URL-OF-CONFIG#name: the config goes through AwgParser.</summary>
    public static AwgProfile? ParseAwgLine(string s)
    {
        if (!IsAwgLine(s)) return null;
        var body = s.Trim()[6..];
        string? name = null;
        int hash = body.IndexOf('#');
        if (hash >= 0) { name = Uri.UnescapeDataString(body[(hash + 1)..]); body = body[..hash]; }
        if (body.Length > AwgParser.MaxConfBytes * 2) return null;
        var conf = ProxyLinks.Base64(body);
        return conf == null ? null : AwgParser.Parse(conf, name);
    }

    public static async Task<Content> LoadFullAsync(string url)
    {
        // One deadline for the headers and the body together.
        using var cts = new CancellationTokenSource(Timeout);
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"сервер подписки ответил {(int)response.StatusCode}");
        if (response.Content.Headers.ContentLength > MaxBodyBytes)
            throw new InvalidOperationException("подписка слишком большая");
        await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
        var buffer = new byte[MaxBodyBytes + 1];
        int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cts.Token);
        if (read > MaxBodyBytes) throw new InvalidOperationException("подписка слишком большая");
        var body = Encoding.UTF8.GetString(buffer, 0, read).TrimStart('\uFEFF');

        var info = response.Headers.TryGetValues("subscription-userinfo", out var values)
            ? SubscriptionInfo.Parse(values.FirstOrDefault()) : null;
        var result = new Content(new(), new(), info);
        foreach (var line in Lines(body))
        {
            if (ProxyLinks.IsKnownScheme(line)) { if (ProxyLinks.ParseAny(line) is { } p) result.Servers.Add(p); }
            else if (IsAwgLine(line) && ParseAwgLine(line) is { } a) result.Awg.Add(a);
        }
        return result;
    }

    /// <summary>Plain lines, or base64 of them when no line holds a link.</summary>
    static string[] Lines(string body)
    {
        var split = (string t) => t.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var lines = split(body);
        if (lines.Any(l => l.Contains("://", StringComparison.Ordinal))) return lines;
        return ProxyLinks.Base64(string.Concat(lines)) is { } decoded ? split(decoded.TrimStart('\uFEFF')) : lines;
    }
}
