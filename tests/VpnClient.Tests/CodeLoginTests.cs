using Xunit;

namespace VpnClient.Tests;

// One class: both tests point the shared endpoint setting at their own server.
public class CodeLoginTests
{
    [Fact]
    public async Task AKnownCodeGivesItsSubscriptionLink()
    {
        using var server = new TestServer(body => body.Contains("\"123456\"")
            ? (200, """{"link":"https://sub.example.com/u/personal"}""") : (404, "{}"));
        CodeLogin.Endpoint = server.Url;

        Assert.True(CodeLogin.TryNormalize(" 123-456 ", out var digits));
        Assert.Equal((CodeResult.Ok, "https://sub.example.com/u/personal"), await CodeLogin.ExchangeAsync(digits));
    }

    [Fact]
    public async Task EachAnswerMapsToItsResult()
    {
        using var server = new TestServer(body => body switch
        {
            _ when body.Contains("000400") => (400, "{}"),
            _ when body.Contains("000429") => (429, "{}"),
            _ when body.Contains("000503") => (503, "{}"),
            _ when body.Contains("000001") => (200, "[]"),
            _ when body.Contains("000002") => (200, "null"),
            _ when body.Contains("000003") => (200, "\"text\""),
            _ => (200, """{"link":"http://sub.example.com/u/plain"}"""),
        });
        CodeLogin.Endpoint = server.Url;
        Assert.Equal(CodeResult.Invalid, (await CodeLogin.ExchangeAsync("000400")).Item1);
        Assert.Equal(CodeResult.TooMany, (await CodeLogin.ExchangeAsync("000429")).Item1);
        Assert.Equal(CodeResult.Unavailable, (await CodeLogin.ExchangeAsync("000503")).Item1);
        Assert.Equal((CodeResult.Unavailable, null), await CodeLogin.ExchangeAsync("000200"));
        // JSON that is not an object is an answer without a link.
        foreach (var notObject in new[] { "000001", "000002", "000003" })
            Assert.Equal((CodeResult.Unavailable, null), await CodeLogin.ExchangeAsync(notObject));
        CodeLogin.Endpoint = $"http://127.0.0.1:{SingBoxRunner.FreePort()}/";
        Assert.Equal(CodeResult.Offline, (await CodeLogin.ExchangeAsync("123456")).Item1);

        Assert.True(CodeLogin.TryNormalize("123 456", out var spaced));
        Assert.Equal("123456", spaced);
        Assert.False(CodeLogin.TryNormalize("12345", out _));
        Assert.False(CodeLogin.TryNormalize("12a456", out _));
        Assert.False(CodeLogin.TryNormalize("1234567", out _));
    }
}
