using System.Text;
using Microsoft.Win32;

namespace VpnClient;

public enum ImportKind { Subscription, Vless, AmneziaWg }

/// <summary>Что предлагает добавить ссылка импорта; Payload — подписка, ссылка сервера или текст конфига.</summary>
public sealed record ImportRequest(ImportKind Kind, string KindTitle, string DisplayName, string Payload);

/// <summary>
/// Ссылки импорта из браузера: garvebex://subscription/B64, garvebex://server/B64 и
/// garvebex://awg/B64#Имя, где B64 — base64url от адреса подписки, ссылки сервера или конфига.
/// </summary>
public static class ImportLink
{
    public const string Scheme = "garvebex";
    public const int MaxLength = 16 * 1024;

    public static bool LooksLikeImport(string? arg) =>
        arg != null && arg.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase);

    /// <summary>The URL scheme for the current user, pointing at this exe with the link as argument.</summary>
    public static void Register()
    {
        // A missing exe path or any registry failure just leaves the scheme unregistered, and
        // nothing is thrown.
        try
        {
            var exe = Environment.ProcessPath;
            if (exe == null) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue("", "URL:Garvebex Boost");
            // The empty "URL Protocol" value marks the key as a URL scheme, and %1 receives the
            // whole link, quoted.
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception) { }
    }

    public static ImportRequest? TryParse(string link, out string error)
    {
        // error stays empty whenever a request is returned.
        error = "";
        var l = (link ?? "").Trim();
        if (!LooksLikeImport(l)) { error = "Это не ссылка Garvebex Boost."; return null; }
        // The length cap applies to the raw link, before any decoding.
        if (l.Length > MaxLength) { error = "Ссылка слишком длинная."; return null; }
        var rest = l[(Scheme.Length + 3)..];
        string? name = null;
        int hash = rest.IndexOf('#');
        // The fragment is cut off first and percent-decoded; "awg/X#Home%20PC" gives the name
        // "Home PC". Only the awg kind uses it.
        if (hash >= 0) { name = Uri.UnescapeDataString(rest[(hash + 1)..]).Trim(); rest = rest[..hash]; }
        int slash = rest.IndexOf('/');
        var payload = slash < 0 ? null : ProxyLinks.Base64(rest[(slash + 1)..].TrimEnd('/'))?.Trim();
        // A link with no slash has a null payload and stops here, so rest[..slash] below never
        // sees -1. A trailing slash after the data is ignored.
        if (string.IsNullOrEmpty(payload)) { error = "Ссылка повреждена: нет данных для импорта."; return null; }

        // The kind is compared ignoring case.
        switch (rest[..slash].ToLowerInvariant())
        {
            case "subscription":
                if (!payload.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(payload, UriKind.Absolute, out var uri))
                { error = "Подписка принимается только по адресу https://."; return null; }
                return new ImportRequest(ImportKind.Subscription, "подписку", "Подписка · " + uri.Host, payload);
            case "server":
                if (!ProxyLinks.IsKnownScheme(payload) || ProxyLinks.ParseAny(payload) is not { } server)
                { error = "Ссылка сервера не распознана."; return null; }
                return new ImportRequest(ImportKind.Vless, "сервер", server.Name, payload);
            case "awg":
                if (AwgParser.Parse(payload, name) is not { } profile)
                { error = "Конфиг AmneziaWG не принят: нужны [Interface] и [Peer] с ключами и Endpoint, без команд PostUp/PreUp."; return null; }
                return new ImportRequest(ImportKind.AmneziaWg, "профиль AmneziaWG", profile.Name, payload);
            default:
                error = "Неизвестный вид ссылки импорта.";
                return null;
        }
    }
}
