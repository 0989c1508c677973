/*
 * Checks the Telegram proxy and update flows at the parsing level. Proxies loaded from a written
 * app config are rewritten by a hosts manifest and then parsed. Malformed links and manifests are
 * refused, and an update is offered only when it passes three checks.
 */
using Xunit;

namespace VpnClient.Tests;

public class TelegramTests
{
    [Fact]
    public void ManifestHostsReplaceTheServerOfTheirProxy()
    {
        File.WriteAllText(Path.Combine(SingBoxRunner.DataDir, "app-config.json"), """
            { "telegramProxies": [
                { "id": "fast", "name": "🇳🇱 Быстрый", "link": "tg://proxy?server=old-a.example.net&port=443&secret=ee00ff" },
                { "id": "spare", "name": "Запасной", "link": "https://t.me/proxy?server=old-b.example.net&port=8443&secret=dd11" } ] }
            """);
        var config = AppConfig.Load();
        // Only "fast" matches a proxy id; "gone" matches none and changes neither proxy.
        var hosts = TelegramHosts.Parse("""{ "windows": { "version": "1.0.0" }, "telegramHosts": { "fast": "new-a.example.net", "gone": "x.example.net" } }""");

        var proxies = config.TelegramProxies.Select(p => TgProxyParser.Parse(TelegramHosts.Apply(p.Link, p.Id, hosts), p.Name)!).ToList();

        // The server becomes the manifest host, the port stays 443, and the expected title drops
        // the flag and its space.
        Assert.Equal(("new-a.example.net", 443, "Быстрый"), (proxies[0].Server, proxies[0].Port, proxies[0].Title));
        Assert.Equal("tg://proxy?server=new-a.example.net&port=443&secret=ee00ff", proxies[0].Link);
        // "spare" has no manifest entry, so its server, port and ping endpoint stay as configured.
        Assert.Equal(("old-b.example.net", 8443), (proxies[1].Server, proxies[1].Port));
        Assert.Equal(("old-b.example.net", 8443), proxies[1].PingEndpoint);
    }

    [Fact]
    public void ParserAndManifestRefusals()
    {
        // Each case returns null: no secret, a port above 65535, an https link not on t.me, and a
        // socks link.
        Assert.Null(TgProxyParser.Parse("tg://proxy?server=h.example&port=443", "no secret"));
        Assert.Null(TgProxyParser.Parse("tg://proxy?server=h.example&port=70000&secret=ee", "port"));
        Assert.Null(TgProxyParser.Parse("https://example.com/proxy?server=h.example&port=443&secret=ee", "scheme"));
        Assert.Null(TgProxyParser.Parse("tg://socks?server=h.example&port=443&secret=ee", "socks"));

        // A manifest is refused if it has no telegramHosts, a host holds a space or slash, or it
        // is not JSON. A null manifest leaves the link unchanged.
        Assert.Null(TelegramHosts.Parse("""{ "windows": {} }"""));
        Assert.Null(TelegramHosts.Parse("""{ "telegramHosts": { "fast": "bad host/" } }"""));
        Assert.Null(TelegramHosts.Parse("not json"));
        Assert.Equal("tg://proxy?server=a&port=1&secret=e", TelegramHosts.Apply("tg://proxy?server=a&port=1&secret=e", "fast", null));
    }

    [Fact]
    public void UpdateIsOfferedOnlyWhenNewerCheckedAndFromAnAllowedHost()
    {
        string Manifest(string version, string url, string sha) =>
            $$"""{ "windows": { "version": "{{version}}", "url": "{{url}}", "sha256": "{{sha}}", "notes": "Исправления" } }""";
        var sha = new string('a', 64);
        var url = "https://updates.example/app/VelroVia-Setup-2.1.0.exe";
        var current = new Version(2, 0, 0);

        // Version 2.1.0 beats the current 2.0.0, so it is offered; 1.9.0 is older, and "abc" is
        // not a 64-character hash.
        var offer = UpdateService.ParseLatest(Manifest("2.1.0", url, sha), current);
        Assert.Equal(("2.1.0", url, "Исправления"), (offer!.Version, offer.Url, offer.Notes));
        Assert.Null(UpdateService.ParseLatest(Manifest("1.9.0", url, sha), current));
        Assert.Null(UpdateService.ParseLatest(Manifest("2.1.0", url, "abc"), current));
        // Everything here matches the accepted case except the URL host, so no offer is made.
        Assert.Null(UpdateService.ParseLatest(Manifest("2.1.0", "https://evil.example/app/VelroVia-Setup-2.1.0.exe", sha), current));
    }
}
