/*
 * Works out a server's country from its display name and turns it into flag and accent brushes for
 * its card. DetectCountry tries a flag emoji first, then a standalone two-letter code that has a
 * row in Countries, then the name patterns in table order, and the first hit wins. Flag and Accent
 * hand that code to Art. Art maps the code to the row's colours, uses a neutral pair for an
 * unknown or null code, and caches one frozen brush per code.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace VpnClient;

/// <summary>
/// Страна сервера по его названию и цвета карточки по стране. Brushes live in a nested class, so
/// DetectCountry never touches a WPF type.
/// </summary>
public static class CardArt
{
    // Code, Russian stem (the word may go on: «Германия», «Германии»), English names, flag colours.
    static readonly (string Code, string Ru, string En, string Colors)[] Countries =
    {
        ("RU", "росси", "russia", "#FFFFFF #0039A6 #D52B1E"),
        ("DE", "герман", "germany", "#000000 #DD0000 #FFCE00"),
        ("NL", "нидерланд|голланд", "netherlands|holland", "#AE1C28 #FFFFFF #21468B"),
        ("FI", "финлянд", "finland", "#FFFFFF #003580"),
        ("SE", "швеци", "sweden", "#006AA7 #FECC00"),
        ("NO", "норвеги", "norway", "#BA0C2F #FFFFFF #00205B"),
        ("DK", "дани", "denmark", "#C8102E #FFFFFF"),
        ("EE", "эстони", "estonia", "#0072CE #000000 #FFFFFF"),
        ("LV", "латви", "latvia", "#9E3039 #FFFFFF"),
        ("LT", "литв", "lithuania", "#FDB913 #006A44 #C1272D"),
        ("PL", "польш", "poland", "#FFFFFF #DC143C"),
        ("CZ", "чехи", "czechia|czech republic", "#FFFFFF #D7141A #11457E"),
        ("AT", "австри", "austria", "#ED2939 #FFFFFF #ED2939"),
        ("CH", "швейцари", "switzerland", "#DA291C #FFFFFF"),
        ("FR", "франци", "france", "#0055A4 #FFFFFF #EF4135"),
        ("GB", "великобритани|англи", "united kingdom|great britain|england|uk", "#012169 #FFFFFF #C8102E"),
        ("IE", "ирланди", "ireland", "#169B62 #FFFFFF #FF883E"),
        ("ES", "испани", "spain", "#AA151B #F1BF00 #AA151B"),
        ("PT", "португали", "portugal", "#006600 #FF0000"),
        ("IT", "итали", "italy", "#009246 #FFFFFF #CE2B37"),
        ("RO", "румыни", "romania", "#002B7F #FCD116 #CE1126"),
        ("BG", "болгари", "bulgaria", "#FFFFFF #00966E #D62612"),
        ("RS", "серби", "serbia", "#C6363C #0C4076 #FFFFFF"),
        ("HU", "венгри", "hungary", "#CE2939 #FFFFFF #477050"),
        ("MD", "молдов", "moldova", "#0046AE #FFD200 #CC092F"),
        ("UA", "украин", "ukraine", "#0057B7 #FFD700"),
        ("BY", "беларус|белорусс", "belarus", "#C8313E #4AA657"),
        ("KZ", "казахстан", "kazakhstan", "#00AFCA #FEC50C"),
        ("UZ", "узбекистан", "uzbekistan", "#0099B5 #FFFFFF #1EB53A"),
        ("AM", "армени", "armenia", "#D90012 #0033A0 #F2A800"),
        ("GE", "грузи", "georgia", "#FFFFFF #FF0000"),
        ("TR", "турци", "turkey|türkiye", "#E30A17 #FFFFFF"),
        ("AE", "эмират|оаэ", "emirates|uae", "#00732F #FFFFFF #000000 #FF0000"),
        ("IL", "израил", "israel", "#FFFFFF #0038B8"),
        ("IN", "инди", "india", "#FF9933 #FFFFFF #138808"),
        ("SG", "сингапур", "singapore", "#EF3340 #FFFFFF"),
        ("HK", "гонконг", "hong kong", "#DE2910 #FFFFFF"),
        ("JP", "япони", "japan", "#FFFFFF #BC002D"),
        ("KR", "коре", "korea", "#FFFFFF #CD2E3A #0047A0"),
        ("CN", "кита", "china", "#DE2910 #FFDE00"),
        ("US", "сша|америк", "united states|usa|america", "#B22234 #FFFFFF #3C3B6E"),
        ("CA", "канад", "canada", "#FF0000 #FFFFFF #FF0000"),
        ("BR", "бразили", "brazil", "#009C3B #FFDF00 #002776"),
        ("AU", "австрали", "australia", "#012169 #FFFFFF #E4002B"),
    };

    /// <summary>
    /// A flag emoji is two regional-indicator letters. Each is a surrogate pair with high half D83C
    /// and a low half from DDE6 to DDFF for A to Z, and the groups capture the low halves.
    /// </summary>
    static readonly Regex FlagEmoji = new(@"\uD83C([\uDDE6-\uDDFF])\uD83C([\uDDE6-\uDDFF])", RegexOptions.Compiled);
    /// <summary>
    /// Matches two capitals with no letter or digit just before and no letter just after, so "DE-1"
    /// and "(NL)" match but the inside of "NLD" does not. Cyrillic capitals match too and are
    /// dropped by the table check in DetectCountry.
    /// </summary>
    static readonly Regex CodeToken = new(@"(?<![\p{L}\d])\p{Lu}{2}(?!\p{L})", RegexOptions.Compiled);
    /// <summary>
    /// A Russian stem may run on into more letters, so «Германии» hits «герман», while an English
    /// name must end at a non-letter. Both must start after a non-letter, and a "|" in a field
    /// becomes alternatives.
    /// </summary>
    static readonly (string Code, Regex Name)[] Names = Countries
        .Select(c => (c.Code, new Regex($@"(?<!\p{{L}})(?:(?:{c.Ru})\p{{L}}*|(?:{c.En})(?!\p{{L}}))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled)))
        .ToArray();

    /// <summary>A flag emoji first, then a code such as "DE", then a country name; else null.</summary>
    public static string? DetectCountry(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var flag = FlagEmoji.Match(name);
        // The low half minus DDE6 is the letter's offset from 'A', so DDE9 and DDEA give "DE". Any
        // valid pair is returned, even one with no row, and such a code then draws in the neutral
        // colours.
        if (flag.Success)
            return string.Concat((char)('A' + flag.Groups[1].Value[0] - 0xDDE6), (char)('A' + flag.Groups[2].Value[0] - 0xDDE6));
        foreach (Match m in CodeToken.Matches(name))
        {
            // UK stands for GB. Any other token counts only if a row has that code, and the
            // earliest such token in the text wins.
            var code = m.Value == "UK" ? "GB" : m.Value;
            if (Countries.Any(c => c.Code == code)) return code;
        }
        foreach (var (code, pattern) in Names)
            if (pattern.IsMatch(name)) return code;
        return null;
    }

    public static Brush Flag(string name) => Art.Flag(DetectCountry(name));
    public static Brush Accent(string name) => Art.Accent(DetectCountry(name));

    static class Art
    {
        const string Neutral = "#64748B #94A3B8";
        static readonly ConcurrentDictionary<string, Brush> Flags = new();
        static readonly ConcurrentDictionary<string, Brush> Accents = new();

        static Color[] ColorsOf(string? code)
        {
            // When no row matches, FirstOrDefault on a value-tuple array yields a default tuple
            // whose Colors is null. An unknown or null code therefore falls to Neutral.
            var hex = Countries.FirstOrDefault(c => c.Code == code).Colors ?? Neutral;
            return hex.Split(' ').Select(h => (Color)ColorConverter.ConvertFromString(h)).ToArray();
        }

        /// <summary>The flag's colours as horizontal bands; frozen, so one brush serves every card.</summary>
        public static Brush Flag(string? code) => Flags.GetOrAdd(code ?? "", _ =>
        {
            var colors = ColorsOf(code);
            var stops = new GradientStopCollection();
            for (int i = 0; i < colors.Length; i++)
            {
                // Two stops of the same colour at each band's edges give hard edges instead of a
                // blend; with three colours the stops sit at 0, 1/3, 1/3, 2/3, 2/3 and 1. The 90
                // degree angle runs the gradient top to bottom, so the bands are horizontal.
                stops.Add(new GradientStop(colors[i], (double)i / colors.Length));
                stops.Add(new GradientStop(colors[i], (double)(i + 1) / colors.Length));
            }
            var brush = new LinearGradientBrush(stops, 90);
            brush.Freeze();
            return brush;
        });

        /// <summary>The flag's most saturated colour.</summary>
        public static Brush Accent(string? code) => Accents.GetOrAdd(code ?? "", _ =>
        {
            // Saturation here is the largest channel minus the smallest. For Russia, white scores
            // 0, #0039A6 scores 166 and #D52B1E scores 183, so red wins. The sort is stable, so
            // ties keep the flag's order.
            var c = ColorsOf(code).OrderByDescending(x => Math.Max(x.R, Math.Max(x.G, x.B)) - Math.Min(x.R, Math.Min(x.G, x.B))).First();
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        });
    }
}
