using System.Text.RegularExpressions;

namespace VpnClient;

/// <summary>Имена серверов: показ, адрес, страна и порядок в списке.</summary>
public static class ServerNames
{
    /// <summary>
    /// The name, else the endpoint. For AmneziaWG the bare "AmneziaWG" that AwgParser gives a
    /// config without a name says nothing, so the endpoint is shown instead.
    /// </summary>
    public static string Display(string name, string host, int port, bool isAwg = false)
    {
        var n = (name ?? "").Trim();
        if (n.Length > 0 && !(isAwg && n == "AmneziaWG")) return n;
        var h = host.Contains(':') ? "[" + host + "]" : host;
        return port > 0 ? $"{h}:{port}" : h;
    }

    /// <summary>"host:port" or "[v6]:port"; without a port the whole text is the host and the port is 0.</summary>
    public static (string Host, int Port) SplitEndpoint(string endpoint)
    {
        var ep = (endpoint ?? "").Trim();
        if (ep.StartsWith('['))
        {
            int close = ep.IndexOf(']');
            if (close < 0) return (ep, 0);
            var rest = ep[(close + 1)..];
            return (ep[1..close], rest.StartsWith(':') && int.TryParse(rest[1..], out var v6Port) ? v6Port : 0);
        }
        int c = ep.LastIndexOf(':');
        // Two or more colons without brackets is a bare IPv6 address, not host:port.
        if (c <= 0 || ep.IndexOf(':') != c) return (ep, 0);
        return int.TryParse(ep[(c + 1)..], out var port) ? (ep[..c], port) : (ep, 0);
    }

    /// <summary>Two-letter country of a row, read from its full name (the title has lost its flag).</summary>
    public static string? CountryOf(IServerItem item) => CardArt.DetectCountry(item switch
    {
        ServerProfile s => s.DisplayName,
        AwgProfile a => a.DisplayName,
        TgProxy t => t.Name,
        _ => item.Title,
    });

    static readonly Regex Parts = new(@"\d+|\D+", RegexOptions.Compiled);

    /// <summary>By title; numbers in titles compare as numbers, so "Server 2" comes before "Server 10".</summary>
    public static List<IServerItem> Sorted(IEnumerable<IServerItem> items) =>
        items.OrderBy(i => i.Title, Comparer<string>.Create(Natural)).ToList();

    static int Natural(string? a, string? b)
    {
        var x = Parts.Matches(a ?? "");
        var y = Parts.Matches(b ?? "");
        for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
        {
            string p = x[i].Value, q = y[i].Value;
            int r;
            if (char.IsDigit(p[0]) && char.IsDigit(q[0]))
            {
                // Compared as text of equal length, so a number of any size fits.
                p = p.TrimStart('0'); q = q.TrimStart('0');
                r = p.Length != q.Length ? p.Length.CompareTo(q.Length) : string.CompareOrdinal(p, q);
            }
            else r = string.Compare(p, q, StringComparison.CurrentCultureIgnoreCase);
            if (r != 0) return r;
        }
        return x.Count.CompareTo(y.Count);
    }
}
