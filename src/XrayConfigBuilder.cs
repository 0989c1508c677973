using System.Text.Json;
using System.Text.Json.Nodes;

namespace VpnClient;

/// <summary>
/// Конфиг Xray: SOCKS-вход на 127.0.0.1 с одноразовым логином и выход на сервер. sing-box
/// passes the tunnel's traffic into that SOCKS inbound.
/// </summary>
public static class XrayConfigBuilder
{
    public static string Build(ServerProfile server, int socksPort, string user, string pass)
    {
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "socks-in",
                ["listen"] = "127.0.0.1",
                ["port"] = socksPort,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject
                {
                    ["auth"] = "password",
                    ["accounts"] = new JsonArray(new JsonObject { ["user"] = user, ["pass"] = pass }),
                    ["udp"] = true,
                },
            }),
            // The first outbound is the default one.
            ["outbounds"] = new JsonArray(Outbound(server), new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }),
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    static JsonObject Outbound(ServerProfile s)
    {
        var protocol = s.Protocol.ToLowerInvariant();
        JsonObject settings = protocol switch
        {
            "vless" => Vnext(s, new JsonObject { ["id"] = s.Uuid, ["encryption"] = "none", ["flow"] = s.Flow }),
            "vmess" => Vnext(s, new JsonObject { ["id"] = s.Uuid, ["alterId"] = s.AlterId, ["security"] = s.Method.Length > 0 ? s.Method : "auto" }),
            "trojan" => new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["address"] = s.Host, ["port"] = s.Port, ["password"] = s.Password }) },
            "ss" => new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["address"] = s.Host, ["port"] = s.Port, ["method"] = s.Method, ["password"] = s.Password }) },
            "hy2" => new JsonObject { ["version"] = 2, ["address"] = s.Host, ["port"] = s.Port },
            _ => throw new InvalidOperationException($"Протокол {s.ProtocolLabel} не поддерживается"),
        };
        return new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = protocol switch { "ss" => "shadowsocks", "hy2" => "hysteria", _ => protocol },
            ["settings"] = settings,
            ["streamSettings"] = Stream(s),
        };
    }

    static JsonObject Vnext(ServerProfile s, JsonObject user) =>
        new() { ["vnext"] = new JsonArray(new JsonObject { ["address"] = s.Host, ["port"] = s.Port, ["users"] = new JsonArray(user) }) };

    static JsonObject Stream(ServerProfile s)
    {
        var network = s.Transport.ToLowerInvariant() switch { "mkcp" => "kcp", "splithttp" => "xhttp", var t => t };
        var security = s.Security.ToLowerInvariant() is "tls" or "reality" ? s.Security.ToLowerInvariant() : "none";
        var stream = new JsonObject { ["network"] = network, ["security"] = security };
        if (security == "reality")
            stream["realitySettings"] = new JsonObject
            {
                ["serverName"] = s.Sni,
                ["fingerprint"] = s.Fingerprint.Length > 0 ? s.Fingerprint : "chrome",
                ["publicKey"] = s.PublicKey,
                ["shortId"] = s.ShortId,
                ["spiderX"] = s.SpiderX,
                ["mldsa65Verify"] = s.Pqv,
            };
        else if (security == "tls")
        {
            var tls = new JsonObject { ["serverName"] = s.Sni.Length > 0 ? s.Sni : s.HostHeader.Length > 0 ? s.HostHeader : s.Host };
            if (s.Fingerprint.Length > 0) tls["fingerprint"] = s.Fingerprint;
            var alpn = s.Alpn.Length > 0 ? s.Alpn : network == "hysteria" ? "h3" : "";
            if (alpn.Length > 0) tls["alpn"] = new JsonArray(alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(a => (JsonNode)a!).ToArray());
            stream["tlsSettings"] = tls;
        }

        switch (network)
        {
            case "tcp" or "raw" when s.HeaderType.Equals("http", StringComparison.OrdinalIgnoreCase):
                stream["rawSettings"] = new JsonObject
                {
                    ["header"] = new JsonObject
                    {
                        ["type"] = "http",
                        ["request"] = new JsonObject
                        {
                            ["path"] = new JsonArray((JsonNode)(s.Path.Length > 0 ? s.Path : "/")),
                            ["headers"] = new JsonObject { ["Host"] = new JsonArray((JsonNode)s.HostHeader) },
                        },
                    },
                };
                break;
            case "ws" or "httpupgrade":
                stream[network + "Settings"] = new JsonObject { ["path"] = s.Path.Length > 0 ? s.Path : "/", ["host"] = s.HostHeader };
                break;
            case "grpc":
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = s.ServiceName, ["multiMode"] = s.Mode == "multi" };
                break;
            case "xhttp":
                var xhttp = new JsonObject { ["path"] = s.Path.Length > 0 ? s.Path : "/", ["host"] = s.HostHeader, ["mode"] = s.Mode.Length > 0 ? s.Mode : "auto" };
                // extra is a JSON object carried in the link as text.
                if (s.Extra.Length > 0) xhttp["extra"] = JsonNode.Parse(s.Extra);
                stream["xhttpSettings"] = xhttp;
                break;
            case "kcp":
                stream["kcpSettings"] = new JsonObject { ["header"] = new JsonObject { ["type"] = s.HeaderType.Length > 0 ? s.HeaderType : "none" }, ["seed"] = s.Seed };
                break;
            case "hysteria":
                stream["hysteriaSettings"] = new JsonObject { ["version"] = 2, ["auth"] = s.Password };
                break;
        }
        return stream;
    }
}
