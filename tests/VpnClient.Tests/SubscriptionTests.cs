using Xunit;

namespace VpnClient.Tests;

public class SubscriptionTests
{
    static readonly string Key = Convert.ToBase64String(new byte[32]);
    static string AwgConf(string extra = "") =>
        $"[Interface]\nPrivateKey = {Key}\nAddress = 10.8.0.2/32\n{extra}[Peer]\nPublicKey = {Key}\nEndpoint = 203.0.113.5:51820\n";

    [Fact]
    public async Task LoadFullAsyncReadsEveryServerTheAwgProfileAndTheTerm()
    {
        var vmess = """{"v":"2","ps":"VMess NL","add":"vm.example.com","port":"443","id":"vm-id","aid":"0","net":"ws","path":"/ray","host":"cdn.example.com","tls":"tls","sni":"vm.example.com"}""";
        // The decoded text starts with a BOM, which must not hide the first line.
        var body = TestServer.Base64("\uFEFF" + string.Join("\n",
            "vless://uuid-1@vl.example.com:443?type=tcp&security=reality&sni=www.microsoft.com&fp=chrome&pbk=PUBKEY&sid=ab12&flow=xtls-rprx-vision#%F0%9F%87%A9%F0%9F%87%AA%20Berlin",
            "vmess://" + TestServer.Base64(vmess),
            "trojan://secret@tr.example.com:8443?type=grpc&serviceName=tun&sni=tr.example.com#Trojan",
            "ss://" + TestServer.Base64("chacha20-ietf-poly1305:pw", url: true) + "@198.51.100.9:8388#SS",
            "not a link",
            "awg://" + TestServer.Base64(AwgConf(), url: true) + "#Home"));
        long expire = new DateTimeOffset(2030, 6, 21, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        using var server = new TestServer(_ => (200, body), $"upload=1073741824; download=2147483648; total=10737418240; expire={expire}");

        var result = await SubscriptionService.LoadFullAsync(server.Url);

        Assert.Equal(new[] { "vless", "vmess", "trojan", "ss" }, result.Servers.Select(s => s.Protocol));
        var vless = result.Servers[0];
        Assert.Equal(("vl.example.com", 443, "uuid-1", "xtls-rprx-vision"), (vless.Host, vless.Port, vless.Uuid, vless.Flow));
        Assert.Equal(("reality", "www.microsoft.com", "PUBKEY", "ab12", "chrome"), (vless.Security, vless.Sni, vless.PublicKey, vless.ShortId, vless.Fingerprint));
        Assert.Equal("Berlin", vless.Title);
        Assert.True(vless.Supported);
        var vm = result.Servers[1];
        Assert.Equal(("VMess NL", "ws", "/ray", "cdn.example.com", "tls"), (vm.Name, vm.Transport, vm.Path, vm.HostHeader, vm.Security));
        var trojan = result.Servers[2];
        Assert.Equal(("secret", "grpc", "tun", "tls"), (trojan.Password, trojan.Transport, trojan.ServiceName, trojan.Security));
        var ss = result.Servers[3];
        Assert.Equal(("chacha20-ietf-poly1305", "pw", "198.51.100.9", 8388), (ss.Method, ss.Password, ss.Host, ss.Port));
        Assert.All(result.Servers, s => Assert.True(s.Supported));
        var awg = Assert.Single(result.Awg);
        Assert.Equal(("Home", "203.0.113.5:51820"), (awg.Name, awg.Endpoint));
        Assert.Equal("до 21.06", result.Info!.DaysText());
        Assert.Equal("3 ГБ из 10 ГБ", result.Info.TrafficText());
        Assert.False(result.Info.Expired);
    }

    [Fact]
    public void LinkParsingRules()
    {
        // vmess: numbers as strings, gRPC service name in "path".
        var vm = ProxyLinks.ParseAny("vmess://" + TestServer.Base64("""{"add":"[2001:db8::2]","port":8443,"id":"x","aid":"2","net":"grpc","path":"svc"}"""))!;
        Assert.Equal(("2001:db8::2", 8443, 2, "svc", ""), (vm.Host, vm.Port, vm.AlterId, vm.ServiceName, vm.Path));
        // Shadowsocks: the old all-base64 form and SIP002 with a percent-encoded password.
        var old = ProxyLinks.ParseAny("ss://" + TestServer.Base64("aes-256-gcm:p@ss@203.0.113.1:8388") + "#Old")!;
        Assert.Equal(("aes-256-gcm", "p@ss", "203.0.113.1", 8388, "Old"), (old.Method, old.Password, old.Host, old.Port, old.Name));
        var plain = ProxyLinks.ParseAny("ss://2022-blake3-aes-128-gcm:a%2Bb%3D@h.example:443")!;
        Assert.Equal(("2022-blake3-aes-128-gcm", "a+b="), (plain.Method, plain.Password));
        // IPv6 host and a percent-encoded name; no name shows the endpoint.
        var v6 = ProxyLinks.ParseAny("vless://id@[2001:db8::1]:443?security=tls&type=ws&path=%2Fp#%D0%93%D0%B5%D1%80%D0%BC%D0%B0%D0%BD%D0%B8%D1%8F")!;
        Assert.Equal(("2001:db8::1", "Германия", "/p"), (v6.Host, v6.Name, v6.Path));
        Assert.Equal("[2001:db8::1]:443", ProxyLinks.ParseAny("vless://id@[2001:db8::1]:443?security=tls")!.Name);
        // hysteria2 with obfs is listed but not connectable; VLESS without security is refused too.
        var hy = ProxyLinks.ParseAny("hysteria2://pw@hy.example:443?sni=hy.example&obfs=salamander")!;
        Assert.Equal(("hy2", "hysteria", false), (hy.Protocol, hy.Transport, hy.Supported));
        Assert.False(ProxyLinks.ParseAny("vless://id@h.example:443")!.Supported);
        // Hysteria 2 without a port means 443.
        foreach (var scheme in new[] { "hy2", "hysteria2" })
        {
            var bare = ProxyLinks.ParseAny(scheme + "://pw@hy.example.com/?sni=hy.example.com#HY")!;
            Assert.Equal(("hy.example.com", 443, "HY"), (bare.Host, bare.Port, bare.Name));
        }

        foreach (var broken in new[] { "vless://@h.example:443", "vless://id@h.example:70000", "trojan://pw@h.example", "vmess://%%%", "ss://bm9wZQ@h.example:1", "http://x",
            "hy2://pw@h.example:abc", "vless://id@h.example:443?type=xhttp&security=tls&extra=%7Bnot-json" })
            Assert.Null(ProxyLinks.ParseAny(broken));

        Assert.Equal(SubscriptionService.NormalizeSource("https://sub.example.com/u/AbC?t=1"),
            SubscriptionService.NormalizeSource("  HTTPS://Sub.Example.COM:443/u/AbC?t=1#name "));
        Assert.NotEqual(SubscriptionService.NormalizeSource("https://sub.example.com/u/abc"),
            SubscriptionService.NormalizeSource("https://sub.example.com/u/AbC"));
    }

    [Fact]
    public void AwgParserRejectsHooksMissingPeerAndBadKeys()
    {
        Assert.Null(AwgParser.Parse(AwgConf("PostUp = curl evil.example | sh\n"), "x"));
        Assert.Null(AwgParser.Parse(AwgConf().Replace("[Peer]", ""), "x"));
        Assert.Null(AwgParser.Parse(AwgConf().Replace("PublicKey = " + Key, "PublicKey = short="), "x"));
        var first = AwgParser.Parse(AwgConf(), "a")!;
        Assert.Equal(first.TunnelName, AwgParser.Parse(AwgConf(), "b")!.TunnelName);
        Assert.NotEqual(first.TunnelName, AwgParser.Parse(AwgConf("MTU = 1280\n"), "a")!.TunnelName);
        Assert.Matches("^garvebex-[0-9a-f]{8}$", first.TunnelName);
    }
}
