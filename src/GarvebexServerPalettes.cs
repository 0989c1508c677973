using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;

namespace VpnClient;

/// <summary>Цвета строк серверов: у одного и того же сервера всегда одни и те же.</summary>
public static class GarvebexServerPalettes
{
    public sealed record Palette(Color Wave, Color Glint);

    static readonly (byte R, byte G, byte B, byte R2, byte G2, byte B2)[] Pairs =
    {
        (139, 92, 246, 236, 72, 153), (59, 130, 246, 34, 211, 238), (16, 185, 129, 163, 230, 53),
        (245, 158, 11, 239, 68, 68), (99, 102, 241, 168, 85, 247), (20, 184, 166, 59, 130, 246),
        (236, 72, 153, 251, 146, 60), (14, 165, 233, 129, 140, 248),
    };

    /// <summary>The palette comes from a hash of the id, never from its place in the list.</summary>
    public static IReadOnlyDictionary<string, Palette> Assign(IEnumerable<string> ids)
    {
        var result = new Dictionary<string, Palette>();
        foreach (var id in ids)
        {
            var p = Pairs[SHA256.HashData(Encoding.UTF8.GetBytes(id))[0] % Pairs.Length];
            result[id] = new Palette(Color.FromRgb(p.R, p.G, p.B), Color.FromRgb(p.R2, p.G2, p.B2));
        }
        return result;
    }
}
