/*
 * Checks an AmneziaWG/WireGuard-style config text and turns it into an AwgProfile whose tunnel
 * name comes from the text's SHA-256. Any failed check returns null instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VpnClient;

public static class AwgParser
{
    public const int MaxConfBytes = 65536;

    static readonly Regex Base64Key = new("^[A-Za-z0-9+/]{43}=$", RegexOptions.Compiled);
    static readonly string[] Forbidden = { "preup", "postup", "predown", "postdown", "saveconfig" };

    public static AwgProfile? Parse(string conf, string? fallbackName)
    {
        // The limit counts characters of the string.
        if (string.IsNullOrWhiteSpace(conf) || conf.Length > MaxConfBytes) return null;
        if (!conf.Contains("[Interface]", StringComparison.OrdinalIgnoreCase) ||
            !conf.Contains("[Peer]", StringComparison.OrdinalIgnoreCase)) return null;

        string? priv = null, addr = null, pub = null, endpoint = null;
        // Splitting on '\n' and trimming also handles CRLF text. Section headers are skipped, so
        // keys are read from any section, and a repeated key keeps its last value.
        foreach (var raw in conf.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == '[') continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim().ToLowerInvariant();
            var val = line[(eq + 1)..].Trim();
            // A forbidden key rejects the whole config, whichever section it appears in.
            if (Forbidden.Contains(key)) return null;   // скрипты выполняются из-под SYSTEM
            if (val.Contains('\0')) return null;        // NUL в имени тоннеля/пути
            switch (key)
            {
                case "privatekey": priv = val; break;
                case "address": addr = val; break;
                case "publickey": pub = val; break;
                case "endpoint": endpoint = val; break;
            }
        }
        if (priv == null || addr == null || pub == null || string.IsNullOrWhiteSpace(endpoint)) return null;
        // Each key must be 43 base64 characters followed by a single '='.
        if (!Base64Key.IsMatch(priv) || !Base64Key.IsMatch(pub)) return null;

        var name = string.IsNullOrWhiteSpace(fallbackName) ? "AmneziaWG" : fallbackName.Trim();
        if (name.Length > 60) name = name[..60];
        // The same text always gives the same name. Example: a hash starting 3F9A0C12 yields
        // "garvebex-3f9a0c12", which matches AmneziaWgBackend's service-name pattern.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(conf)))[..8].ToLowerInvariant();
        var tunnel = "garvebex-" + hash;
        return new AwgProfile { Name = name, Endpoint = endpoint, RawConfig = conf, TunnelName = tunnel };
    }
}
