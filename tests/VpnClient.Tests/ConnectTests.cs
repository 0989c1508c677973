using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace VpnClient.Tests;

// One class, so the runner tests (which share the config folder) never overlap.
public class ConnectTests
{
    const string Reality = "vless://uuid-1@vl.example.com:443?type=tcp&security=reality&sni=www.microsoft.com&fp=chrome&pbk=PUBKEY&sid=ab12&flow=xtls-rprx-vision#NL";
    static readonly ExclusionList Exclusions = new()
    {
        WindowsApps = { new WindowsApp { Name = "Обновления", Exe = "svchost.exe" } },
        DomainsDirect = { Suffix = { "ru", "xn--p1ai" } },
    };

    static JsonNode SingBox(TunnelMode mode, bool useTun, string rules = "/nonexistent", string serverHost = "vl.example.com") =>
        JsonNode.Parse(ConfigBuilder.Build(1080, Exclusions, mode, new List<string> { "game.exe", "torrent.exe" }, rules,
            "u", "p", 2080, "1.1.1.1", "77.88.8.8", useTun, serverHost))!;

    static (SingBoxRunner Runner, ConcurrentQueue<string> Lines, ConcurrentQueue<string> Deaths) Start()
    {
        var server = ProxyLinks.ParseAny(Reality)!;
        int socks = SingBoxRunner.FreePort(), mixed = SingBoxRunner.FreePort();
        var xray = XrayConfigBuilder.Build(server, socks, "user", "pass");
        var singBox = ConfigBuilder.Build(socks, Exclusions, TunnelMode.ExceptRussia, new List<string> { "game.exe", "torrent.exe" },
            "/nonexistent", "user", "pass", mixed, "1.1.1.1", "77.88.8.8", useTun: true, server.Host);
        var runner = new SingBoxRunner();
        var lines = new ConcurrentQueue<string>();
        var deaths = new ConcurrentQueue<string>();
        runner.LogLine += lines.Enqueue;
        runner.Died += deaths.Enqueue;
        runner.Start(xray, singBox, socks, mixed, useTun: true);
        return (runner, lines, deaths);
    }

    [Fact]
    public async Task ConnectStartsBothCoresAndStopsThem()
    {
        var (runner, lines, deaths) = Start();
        using (runner)
        {
            Assert.True(runner.IsRunning);
            for (int i = 0; i < 50 && lines.Count < 2; i++) await Task.Delay(100);
            Assert.Contains(lines, l => l.StartsWith("Xray stand-in: SOCKS on 127.0.0.1:") && l.EndsWith("-> vless"));
            Assert.Contains(lines, l => l == "sing-box stand-in: inbounds tun, mixed");
            runner.Stop();
            Assert.False(runner.IsRunning);
            await Task.Delay(300);
            Assert.Empty(deaths);
        }
    }

    [Fact]
    public async Task DiedIsRaisedWhenACoreExitsByItself()
    {
        var (runner, _, deaths) = Start();
        using (runner)
        {
            var config = Path.Combine(SingBoxRunner.ProtectedDir, "xray.json");
            var xray = Process.GetProcesses().Single(p => CommandLine(p).Contains(config));
            xray.Kill();
            for (int i = 0; i < 50 && deaths.IsEmpty; i++) await Task.Delay(100);
            Assert.StartsWith("xray.exe", Assert.Single(deaths));
            Assert.False(runner.IsRunning);
        }
    }

    static string CommandLine(Process p)
    {
        try { return File.ReadAllText($"/proc/{p.Id}/cmdline"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    [Fact]
    public void StartFailsWithTheCoresOwnWords()
    {
        using var runner = new SingBoxRunner();
        var error = Assert.Throws<InvalidOperationException>(() => runner.Start("not json", "{}", SingBoxRunner.FreePort(), null, true));
        Assert.Contains("Xray завершился при запуске", error.Message);
        Assert.Contains("Failed to start: config", error.Message);
        Assert.False(runner.IsRunning);
    }

    [Fact]
    public void RoutingDependsOnTheMode()
    {
        var rules = Directory.CreateTempSubdirectory();
        File.WriteAllText(Path.Combine(rules.FullName, "geosite-ru.srs"), "");
        var except = SingBox(TunnelMode.ExceptRussia, useTun: true, rules.FullName);
        var only = SingBox(TunnelMode.OnlySelected, useTun: true, rules.FullName);

        string Rules(JsonNode config) => config["route"]!["rules"]!.ToJsonString();
        Assert.Equal("proxy", (string?)except["route"]!["final"]);
        Assert.Contains("""{"process_name":["game.exe","torrent.exe","svchost.exe"],"outbound":"direct"}""", Rules(except));
        Assert.Contains("""{"domain_suffix":["ru","xn--p1ai"],"outbound":"direct"}""", Rules(except));
        Assert.Contains("""{"rule_set":["geosite-ru"],"outbound":"direct"}""", Rules(except));
        Assert.Equal("direct", (string?)only["route"]!["final"]);
        Assert.Contains("""{"process_name":["game.exe","torrent.exe"],"outbound":"proxy"}""", Rules(only));
        Assert.DoesNotContain("svchost.exe", Rules(only));
        Assert.DoesNotContain("geosite-ru", Rules(only));
        // The cores never route into their own tunnel.
        Assert.Contains("""{"process_name":["xray.exe","sing-box.exe"],"outbound":"direct"}""", Rules(only));

        Assert.Equal("tun", (string?)except["inbounds"]![0]!["type"]);
        Assert.Equal("VelroVia", (string?)except["inbounds"]![0]!["interface_name"]);
        // IPv6 goes through the TUN too, not around it.
        Assert.Equal("""["172.19.0.1/30","fdfe:dcba:9876::1/126"]""", except["inbounds"]![0]!["address"]!.ToJsonString());
        var noTun = SingBox(TunnelMode.ExceptRussia, useTun: false)["inbounds"]!.AsArray();
        Assert.Equal(("mixed", 2080), ((string?)Assert.Single(noTun)!["type"], (int)noTun[0]!["listen_port"]!));

        var dns = except["dns"]!;
        Assert.Equal("""[{"type":"tcp","tag":"dns-vpn","server":"1.1.1.1","detour":"proxy"},{"type":"udp","tag":"dns-direct","server":"77.88.8.8"}]""", dns["servers"]!.ToJsonString());
        Assert.Equal(("dns-vpn", "dns-direct"), ((string?)dns["final"], (string?)only["dns"]!["final"]));
        // The server's own name is looked up direct before any other rule; an address needs no lookup.
        Assert.Equal("""{"domain":["vl.example.com"],"server":"dns-direct"}""", dns["rules"]![0]!.ToJsonString());
        Assert.DoesNotContain("\"domain\"", SingBox(TunnelMode.ExceptRussia, useTun: true, serverHost: "203.0.113.7")["dns"]!["rules"]!.ToJsonString());
    }

    [Fact]
    public void XrayOutboundForEachProtocolAndTransport()
    {
        JsonNode Out(string link) => JsonNode.Parse(XrayConfigBuilder.Build(ProxyLinks.ParseAny(link)!, 1080, "u", "p"))!["outbounds"]![0]!;

        var vmess = Out("vmess://" + TestServer.Base64("""{"add":"vm.example","port":443,"id":"vm-id","net":"ws","path":"/ray","host":"cdn.example","tls":"tls","sni":"vm.example"}"""));
        Assert.Equal(("vmess", "vm-id", "ws", "/ray", "cdn.example", "tls", "vm.example"), ((string?)vmess["protocol"],
            (string?)vmess["settings"]!["vnext"]![0]!["users"]![0]!["id"], (string?)vmess["streamSettings"]!["network"],
            (string?)vmess["streamSettings"]!["wsSettings"]!["path"], (string?)vmess["streamSettings"]!["wsSettings"]!["host"],
            (string?)vmess["streamSettings"]!["security"], (string?)vmess["streamSettings"]!["tlsSettings"]!["serverName"]));

        var trojan = Out("trojan://secret@tr.example:443?type=grpc&serviceName=tun&mode=multi&sni=tr.example");
        Assert.Equal(("trojan", "secret", "tun", true), ((string?)trojan["protocol"], (string?)trojan["settings"]!["servers"]![0]!["password"],
            (string?)trojan["streamSettings"]!["grpcSettings"]!["serviceName"], (bool)trojan["streamSettings"]!["grpcSettings"]!["multiMode"]!));

        var ss = Out("ss://" + TestServer.Base64("aes-128-gcm:pw", url: true) + "@203.0.113.1:8388");
        Assert.Equal(("shadowsocks", "aes-128-gcm", "pw", 8388, "none"), ((string?)ss["protocol"], (string?)ss["settings"]!["servers"]![0]!["method"],
            (string?)ss["settings"]!["servers"]![0]!["password"], (int)ss["settings"]!["servers"]![0]!["port"]!, (string?)ss["streamSettings"]!["security"]));

        var reality = Out(Reality);
        Assert.Equal(("PUBKEY", "ab12", "xtls-rprx-vision"), ((string?)reality["streamSettings"]!["realitySettings"]!["publicKey"],
            (string?)reality["streamSettings"]!["realitySettings"]!["shortId"], (string?)reality["settings"]!["vnext"]![0]!["users"]![0]!["flow"]));
    }
}
