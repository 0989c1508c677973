/*
 * Turns a six-digit code from the bot into a subscription link by posting it to Endpoint and
 * mapping each outcome to a CodeResult. TryNormalize cleans the user's text, and ExchangeAsync
 * takes those digits and returns a link only together with Ok.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace VpnClient;

public enum CodeResult { Ok, Invalid, TooMany, Unavailable, Offline }

/// <summary>Вход по коду из Telegram-бота: шесть цифр меняются на личную ссылку подписки.</summary>
public static class CodeLogin
{
    /// <summary>The exchange service on the product's site: POST {"code":"123456"} → {"link":"https://…"}.</summary>
    public static string Endpoint { get; set; } = "https://vpn-site.example/api/code";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Six digits; the spaces and dashes a user types are ignored, anything else refuses.</summary>
    public static bool TryNormalize(string? text, out string digits)
    {
        // "12 34-56" becomes "123456" and passes, while null reads as empty and fails. digits
        // keeps the stripped text even when the result is false.
        digits = new string((text ?? "").Where(c => c is not (' ' or '-')).ToArray());
        return digits.Length == 6 && digits.All(char.IsAsciiDigit);
    }

    public static async Task<(CodeResult, string? link)> ExchangeAsync(string digits)
    {
        // A client timeout surfaces as TaskCanceledException and counts as Offline, like a failed
        // connection. Malformed JSON counts as Unavailable.
        try
        {
            using var response = await Http.PostAsJsonAsync(Endpoint, new { code = digits });
            switch (response.StatusCode)
            {
                case HttpStatusCode.TooManyRequests: return (CodeResult.TooMany, null);
                // 400, 401, 403, 404 and 410 all read as a wrong or spent code. Every other
                // failure status falls to Unavailable below.
                case HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.Gone
                    or HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized: return (CodeResult.Invalid, null);
            }
            if (!response.IsSuccessStatusCode) return (CodeResult.Unavailable, null);
            var body = await response.Content.ReadAsStringAsync();
            // The limit counts characters of the body already read, and a longer answer is refused
            // before parsing.
            if (body.Length > 16 * 1024) return (CodeResult.Unavailable, null);
            using var doc = JsonDocument.Parse(body);
            var link = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("link", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null;
            // Only an https subscription address counts as a login.
            return Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
                ? (CodeResult.Ok, link) : (CodeResult.Unavailable, null);
        }
        catch (JsonException) { return (CodeResult.Unavailable, null); }
        catch (HttpRequestException) { return (CodeResult.Offline, null); }
        catch (TaskCanceledException) { return (CodeResult.Offline, null); }
    }
}
