/*
 * Reads server share links into ServerProfile values. ParseAny takes the fragment as the name and
 * hands vmess to Vmess. For the other schemes it splits off the query, user part and host:port,
 * checks them, then builds a profile per scheme. VLESS and Trojan share Common for transport and
 * TLS fields. Query and Base64 are internal helpers, and ImportLink uses Base64 too.
 */
using System.Text;
using System.Text.Json;

namespace VpnClient;

/// <summary>
/// Ссылки серверов: vless://, vmess://, trojan://, ss://, hy2:// (hysteria2://). Broken links give
/// null and never throw.
/// </summary>
public static class ProxyLinks
{
    static readonly string[] Schemes = { "vless://", "vmess://", "trojan://", "ss://", "hy2://", "hysteria2://" };

    /// <summary>
    /// Only the prefix is checked, ignoring case and leading spaces, and null counts as empty.
    /// </summary>
    public static bool IsKnownScheme(string s) =>
        Schemes.Any(p => (s ?? "").TrimStart().StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public static ServerProfile? ParseAny(string s)
    {
        try
        {
            var link = (s ?? "").Trim();
            int sep = link.IndexOf("://", StringComparison.Ordinal);
            // A link without "://" or with an empty scheme is refused.
            if (sep <= 0) return null;
            var scheme = link[..sep].ToLowerInvariant();
            var rest = link[(sep + 3)..];
            string name = "";
            int hash = rest.IndexOf('#');
            // The fragment is cut before anything else, so neither vmess data nor query values
            // include it.
            if (hash >= 0) { name = Uri.UnescapeDataString(rest[(hash + 1)..]).Trim(); rest = rest[..hash]; }
            if (scheme == "vmess") return Vmess(rest, name);

            int q = rest.IndexOf('?');
            var query = Query(q < 0 ? "" : rest[(q + 1)..]);
            // The query is split off first so that an '@' in a query value cannot be taken for the
            // user separator.
            if (q >= 0) rest = rest[..q];
            rest = rest.TrimEnd('/');
            int at = rest.LastIndexOf('@');
            string user = at < 0 ? "" : Uri.UnescapeDataString(rest[..at]);
            string endpoint = at < 0 ? rest : rest[(at + 1)..];

            // Old Shadowsocks form: everything before the fragment is base64 of "method:password@host:port".
            if (scheme == "ss" && at < 0)
            {
                var plain = Base64(endpoint);
                int a = plain?.LastIndexOf('@') ?? -1;
                if (a < 0) return null;
                user = plain![..a];
                endpoint = plain[(a + 1)..];
            }
            // A Hysteria 2 link without a port means 443; an endpoint that had a port part stays refused.
            if (scheme is "hy2" or "hysteria2" && ServerNames.SplitEndpoint(endpoint).Port == 0) endpoint += ":443";
            var (host, port) = ServerNames.SplitEndpoint(endpoint);
            // Every scheme needs a non-empty user part: the UUID for VLESS, the password for
            // Trojan and Hysteria 2, and the credentials for Shadowsocks.
            if (host.Length == 0 || port is < 1 or > 65535 || user.Length == 0) return null;
            string Q(string key) => query.TryGetValue(key, out var v) ? v : "";
            string displayName = ServerNames.Display(name, host, port);
            // xhttp's extra is JSON that XrayConfigBuilder parses: a link whose extra is not JSON is broken.
            if (Q("extra") is { Length: > 0 } extra) JsonDocument.Parse(extra).Dispose();

            switch (scheme)
            {
                case "vless":
                case "trojan":
                    return Common(new ServerProfile(displayName, host, port, scheme == "vless" ? user : "", Q("flow"), Q("sni"), Q("pbk"), Q("sid"), Q("fp"))
                    {
                        Protocol = scheme,
                        Password = scheme == "trojan" ? user : "",
                        // VLESS without a security value is plain; Trojan is TLS unless told otherwise.
                        Security = query.ContainsKey("security") ? Q("security") : scheme == "trojan" ? "tls" : "none",
                    }, Q);
                case "ss":
                    // SIP002 carries "method:password" either as base64url or percent-encoded.
                    var creds = user.Contains(':') ? user : Base64(user);
                    int colon = creds?.IndexOf(':') ?? -1;
                    if (colon <= 0) return null;
                    return new ServerProfile(displayName, host, port, "", "", "", "", "", "")
                    { Protocol = "ss", Method = creds![..colon], Password = creds[(colon + 1)..], Security = "" };
                case "hy2":
                case "hysteria2":
                    return new ServerProfile(displayName, host, port, "", "", Q("sni"), "", "", "")
                    {
                        Protocol = "hy2", Password = user, Transport = "hysteria", Security = "tls",
                        Obfs = Q("obfs"), Alpn = Q("alpn"), AllowInsecure = Flag(Q("insecure")) || Flag(Q("allowInsecure")),
                    };
                default:
                    return null;
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException or JsonException or InvalidOperationException)
        {
            // Only the listed exception types become null; any other one still propagates.
            return null;
        }
    }

    /// <summary>Transport and TLS fields shared by VLESS and Trojan.</summary>
    static ServerProfile Common(ServerProfile p, Func<string, string> q) => p with
    {
        Transport = q("type") is { Length: > 0 } t ? t.ToLowerInvariant() : "tcp",
        Path = q("path"),
        HostHeader = q("host"),
        ServiceName = q("serviceName"),
        Mode = q("mode"),
        HeaderType = q("headerType"),
        Seed = q("seed"),
        Extra = q("extra"),
        Alpn = q("alpn"),
        AllowInsecure = Flag(q("allowInsecure")),
        Pqv = q("pqv"),
        SpiderX = q("spx"),
        Obfs = q("obfs"),
    };

    /// <summary>vmess:// is base64 of a JSON object (v2rayN form); numbers may come as strings.</summary>
    static ServerProfile? Vmess(string body, string fragmentName)
    {
        // A body that is not base64 text gives null. JSON that fails to parse throws
        // JsonException, which ParseAny catches.
        var json = Base64(body);
        if (json == null) return null;
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // S reads a field as text: strings as they are and numbers by their raw text, so "port":
        // 443 and "port": "443" both give "443". Other kinds and missing fields give empty.
        string S(string key) => r.TryGetProperty(key, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
            : "";
        // Brackets are trimmed so an IPv6 host is stored bare.
        string host = S("add").Trim().Trim('[', ']'), id = S("id");
        if (host.Length == 0 || id.Length == 0 || !int.TryParse(S("port"), out var port) || port is < 1 or > 65535) return null;
        var net = S("net").ToLowerInvariant();
        // The link's #name wins over the JSON's ps field.
        return new ServerProfile(ServerNames.Display(fragmentName.Length > 0 ? fragmentName : S("ps"), host, port), host, port, id, "", S("sni"), "", "", S("fp"))
        {
            // A missing or non-numeric aid means 0.
            Protocol = "vmess",
            AlterId = int.TryParse(S("aid"), out var aid) ? aid : 0,
            Method = S("scy"),
            Transport = net.Length > 0 ? net : "tcp",
            HeaderType = S("type"),
            HostHeader = S("host"),
            // For gRPC the path field holds the service name.
            Path = net == "grpc" ? "" : S("path"),
            ServiceName = net == "grpc" ? S("path") : "",
            Security = S("tls"),
            Alpn = S("alpn"),
            AllowInsecure = Flag(S("allowInsecure")),
        };
    }

    /// <summary>A link's query as name → unescaped value; names compare ignoring case.</summary>
    internal static Dictionary<string, string> Query(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // Keys and values are unescaped, a later duplicate key overwrites an earlier one, and
            // a pair without '=' gets an empty value. For example, "a=1&A=2&b" gives a=2 and b="".
            values[Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq])] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return values;
    }

    /// <summary>
    /// Only "1", or "true" in any case, counts as true.
    /// </summary>
    static bool Flag(string v) => v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Standard or URL-safe base64, padding optional; null when it is not base64 of UTF-8 text.</summary>
    internal static string? Base64(string text)
    {
        // Percent-decoding first lets an escaped "%3D" padding through. Then the URL-safe alphabet
        // is mapped to the standard one and any padding is stripped.
        var b = Uri.UnescapeDataString(text.Trim()).Replace('-', '+').Replace('_', '/').TrimEnd('=');
        // Padding is rebuilt to a multiple of four: a length of 6 gets two '=' and 7 gets one. A
        // remainder of 1 cannot be valid and throws FormatException.
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        // Strict UTF-8 decoding throws DecoderFallbackException, an ArgumentException, on invalid
        // bytes, so binary data also gives null.
        try { return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(b)); }
        catch (FormatException) { return null; }
        catch (ArgumentException) { return null; }
    }
}
