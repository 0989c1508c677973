using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VpnClient;

/// <summary>
/// Конфиг sing-box: TUN-адаптер VelroVia и/или локальный прокси, правила маршрутов и DNS. What goes
/// through the tunnel is handed to Xray's SOCKS inbound.
/// </summary>
public static class ConfigBuilder
{
    /// <summary>The cores themselves always go direct, or their own traffic would loop into the tunnel.</summary>
    static readonly string[] Cores = { "xray.exe", "sing-box.exe" };

    public static string Build(int socksPort, ExclusionList exclusions, TunnelMode mode, IReadOnlyList<string> customExe,
        string ruleSetsDir, string user, string pass, int? mixedPort, string vpnDns, string directDns, bool useTun, string serverHost)
    {
        var inbounds = new JsonArray();
        if (useTun)
            inbounds.Add(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "VelroVia",
                ["address"] = new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126"), ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "mixed",
            });
        if (mixedPort is int port)
            inbounds.Add(new JsonObject { ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = port });

        // Each .srs file in the folder becomes a local binary rule set tagged with its file name
        // without extension, sorted ignoring case. A missing folder means none.
        var ruleSets = Directory.Exists(ruleSetsDir)
            ? Directory.GetFiles(ruleSetsDir, "*.srs").Order(StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
        var suffixes = exclusions.DomainsDirect?.Suffix ?? new();
        // Rules match in order. Sniffing and DNS hijacking therefore come first, and the cores'
        // processes and private addresses go direct before any mode rule.
        var route = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["process_name"] = Strings(Cores), ["outbound"] = "direct" },
            new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" },
        };
        var dnsRules = new JsonArray();
        // Xray's lookup of its own server must not go through Xray: it would wait for itself.
        if (!IPAddress.TryParse(serverHost, out _))
            dnsRules.Add(new JsonObject { ["domain"] = Strings(new[] { serverHost }), ["server"] = "dns-direct" });
        if (mode == TunnelMode.ExceptRussia)
        {
            // The user's exe names and the exclusion list's apps merge into one direct rule. Empty
            // names are dropped, and names differing only in case are kept once.
            var apps = customExe.Concat((exclusions.WindowsApps ?? new()).Select(a => a.Exe)).Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (apps.Count > 0) route.Add(new JsonObject { ["process_name"] = Strings(apps), ["outbound"] = "direct" });
            if (suffixes.Count > 0)
            {
                route.Add(new JsonObject { ["domain_suffix"] = Strings(suffixes), ["outbound"] = "direct" });
                // Each rule gets its own array from Strings because a JsonNode can belong to one
                // parent only.
                dnsRules.Add(new JsonObject { ["domain_suffix"] = Strings(suffixes), ["server"] = "dns-direct" });
            }
            if (ruleSets.Count > 0)
            {
                var tags = Strings(ruleSets.Select(f => Path.GetFileNameWithoutExtension(f)));
                route.Add(new JsonObject { ["rule_set"] = tags, ["outbound"] = "direct" });
                // DeepClone is needed for the same reason, since tags already sits in the route
                // rule.
                dnsRules.Add(new JsonObject { ["rule_set"] = tags.DeepClone(), ["server"] = "dns-direct" });
            }
        }
        else if (customExe.Count > 0)
        {
            // In this mode the exclusions are not used. Only the listed processes go through the
            // proxy and resolve through dns-vpn, and everything else takes the final direct
            // outbound.
            route.Add(new JsonObject { ["process_name"] = Strings(customExe), ["outbound"] = "proxy" });
            dnsRules.Add(new JsonObject { ["process_name"] = Strings(customExe), ["server"] = "dns-vpn" });
        }
        // final sets both the route's last outbound and DNS's final server.
        var final = mode == TunnelMode.ExceptRussia ? "proxy" : "direct";

        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn" },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = "tcp", ["tag"] = "dns-vpn", ["server"] = vpnDns, ["detour"] = "proxy" },
                    new JsonObject { ["type"] = "udp", ["tag"] = "dns-direct", ["server"] = directDns }),
                ["rules"] = dnsRules,
                ["final"] = final == "proxy" ? "dns-vpn" : "dns-direct",
            },
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "socks", ["tag"] = "proxy", ["server"] = "127.0.0.1", ["server_port"] = socksPort,
                    ["version"] = "5", ["username"] = user, ["password"] = pass,
                },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject
            {
                ["rules"] = route,
                ["rule_set"] = new JsonArray(ruleSets.Select(f => (JsonNode)new JsonObject
                {
                    ["type"] = "local", ["tag"] = Path.GetFileNameWithoutExtension(f), ["format"] = "binary", ["path"] = f,
                }).ToArray()),
                ["final"] = final,
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "dns-direct",
            },
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Builds a fresh array on every call, so its nodes can be attached to a new parent.
    /// </summary>
    static JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode)v!).ToArray());
}
