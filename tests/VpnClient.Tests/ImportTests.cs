using Xunit;

namespace VpnClient.Tests;

// One class: both tests use the same pipe name.
public class ImportTests
{
    [Fact]
    public async Task ASecondCopyHandsItsLinkToTheRunningOne()
    {
        var link = "garvebex://subscription/" + TestServer.Base64("https://sub.example.com/u/abc", url: true);
        using var bridge = new InstanceBridge();
        var received = new TaskCompletionSource<string>();
        bridge.Received += message => received.TrySetResult(message);
        bridge.StartServer();

        Assert.True(InstanceBridge.Send(link));
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));

        var request = ImportLink.TryParse(message, out var error);
        Assert.Equal((ImportKind.Subscription, "подписку", "Подписка · sub.example.com", "https://sub.example.com/u/abc", ""),
            (request!.Kind, request.KindTitle, request.DisplayName, request.Payload, error));
        var server = ImportLink.TryParse("garvebex://server/" + TestServer.Base64("trojan://pw@tr.example:443#Мой", url: true), out _)!;
        Assert.Equal((ImportKind.Vless, "Мой"), (server.Kind, server.DisplayName));
    }

    [Fact]
    public void RefusedLinksAndNoRunningCopy()
    {
        var key = Convert.ToBase64String(new byte[32]);
        var hooked = $"[Interface]\nPrivateKey = {key}\nAddress = 10.0.0.2/32\nPostUp = calc.exe\n[Peer]\nPublicKey = {key}\nEndpoint = h.example:51820\n";
        foreach (var link in new[]
        {
            "https://sub.example.com/u/abc",
            "garvebex://subscription/" + TestServer.Base64("http://sub.example.com/u/abc", url: true),
            "garvebex://server/" + TestServer.Base64("vless://@h.example:443", url: true),
            "garvebex://awg/" + TestServer.Base64(hooked, url: true),
            "garvebex://subscription/" + new string('A', ImportLink.MaxLength),
            "garvebex://other/" + TestServer.Base64("https://sub.example.com", url: true),
        })
        {
            Assert.Null(ImportLink.TryParse(link, out var error));
            Assert.NotEmpty(error);
        }
        Assert.False(InstanceBridge.Send("show"));
    }
}
