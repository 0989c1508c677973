using VpnClient;
using Xunit;

namespace VpnClient.Tests;

public class ModelTests
{
    static ServerProfile Vless(string name, string host) => new(name, host, 443, "id-" + host, "", "sni", "pbk", "", "chrome");
    static AwgProfile Awg(string name, string tunnel) => new() { Name = name, Endpoint = "198.51.100.7:51820", TunnelName = tunnel };

    [Fact]
    public void ServerListOrderAndCountries()
    {
        var sorted = ServerNames.Sorted(new IServerItem[] { Vless("Server 10", "a"), Vless("server 2", "b"), Vless("Server 1", "c"), Vless("Alpha", "d") });
        Assert.Equal(new[] { "Alpha", "Server 1", "server 2", "Server 10" }, sorted.Select(s => s.Title));

        Assert.Equal("DE", CardArt.DetectCountry("🇩🇪 Берлин"));
        Assert.Equal("NL", CardArt.DetectCountry("NL-2 fast"));
        Assert.Equal("FI", CardArt.DetectCountry("Сервер в Финляндии"));
        Assert.Equal("US", CardArt.DetectCountry("United States, NY"));
        Assert.Null(CardArt.DetectCountry("Fast VPN"));
        // The flag is drawn apart: the title loses it and the separator beside it.
        Assert.Equal("Берлин", Vless("🇩🇪 | Берлин", "x").Title);
    }

    [Fact]
    public async Task AutoPickerTakesTheFastestAnswerElseTheFallbackOrder()
    {
        IServerItem a = Vless("A", "a.example"), b = Awg("B", "garvebex-0000000b"), c = Vless("C", "c.example");
        var items = new List<IServerItem> { a, b, c };
        var answers = new Dictionary<IServerItem, int> { [a] = 250, [b] = 90, [c] = -1 };
        // B answers first and fastest; A still answers inside the grace period, C never works.
        var (pick, _, results) = await AutoPicker.RunAsync(items,
            async (item, ct) => { await Task.Delay(Math.Max(10, answers[item]), ct); return answers[item]; },
            null, null, budgetMs: 3000, graceMs: 600);
        Assert.Same(b, pick!.Item);
        Assert.Equal(90, pick.Ms);
        Assert.False(pick.Fallback);
        Assert.Equal(250, results[AutoPicker.Key(a)]);

        async Task<IServerItem?> NoAnswer(string? manual, string? lastAuto) =>
            (await AutoPicker.RunAsync(items, (_, _) => Task.FromResult(-1), manual, lastAuto, budgetMs: 1000, graceMs: 100)).Pick!.Item;
        Assert.Same(c, await NoAnswer(AutoPicker.Key(b), AutoPicker.Key(c)));
        Assert.Same(b, await NoAnswer(AutoPicker.Key(b), null));
        Assert.Same(a, await NoAnswer(null, "v:gone@nowhere:1/tcp/"));
    }
}
