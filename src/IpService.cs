using System.Net;
using System.Net.Http;

namespace VpnClient;

/// <summary>Публичный адрес этого компьютера для строки адреса.</summary>
public static class IpService
{
    static readonly string[] Sources = { "https://api.ipify.org", "https://ifconfig.me/ip" };
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>The public address, or null when no source answers with one in time.</summary>
    public static async Task<string?> GetAsync()
    {
        foreach (var url in Sources)
        {
            try
            {
                var text = (await Http.GetStringAsync(url)).Trim();
                if (text.Length <= 45 && IPAddress.TryParse(text, out var ip)) return ip.ToString();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        return null;
    }
}
