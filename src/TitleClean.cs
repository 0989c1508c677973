using System.Text.RegularExpressions;

namespace VpnClient;

/// <summary>
/// Флаг рисуется отдельно, поэтому из названий убираются флаги-эмодзи и разделители, оставшиеся
/// рядом с ними. Название, которое стало бы пустым, остаётся как было.
/// </summary>
public static class TitleClean
{
    // A flag is a pair of regional indicator symbols (U+1F1E6..U+1F1FF), with the separators
    // written around it.
    static readonly Regex Flag = new(@"[\s|·•,:;/\-–—]*(?:\uD83C[\uDDE6-\uDDFF]){2}[\s|·•,:;/\-–—]*", RegexOptions.Compiled);
    static readonly char[] Separators = " \t|·•,:;/-–—".ToCharArray();

    public static string Strip(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        var clean = Flag.Replace(name, " ").Trim(Separators);
        clean = Regex.Replace(clean, @"\s{2,}", " ");
        return clean.Length == 0 ? name : clean;
    }

    /// <summary>Название строки AmneziaWG в списке: те же правила, что для серверов VLESS.</summary>
    public static string ForServerList(string title) => Strip(title);
}
