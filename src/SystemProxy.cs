using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VpnClient;

/// <summary>
/// Прокси Windows (настройки WinINet текущего пользователя). What was there before Apply is kept in
/// the session file, so Restore puts it back even after a crash.
/// </summary>
public sealed class SystemProxy
{
    const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    const string ConnectionsKey = SettingsKey + @"\Connections";

    readonly string _sessionPath;
    /// <summary>Stops the PAC server of the current Apply.</summary>
    CancellationTokenSource? _pac;

    public SystemProxy(string sessionPath) => _sessionPath = sessionPath;

    /// <summary>The values Apply replaces; null means the value was absent.</summary>
    sealed record Saved(int? ProxyEnable, string? ProxyServer, string? ProxyOverride, string? AutoConfigURL);

    [DllImport("wininet.dll", SetLastError = true)]
    static extern bool InternetSetOption(nint hInternet, int option, nint buffer, int length);

    /// <summary>Set: manual proxy 127.0.0.1:port, the suffixes bypassed. Pac: the same rule as a PAC served while applied.</summary>
    public void Apply(SystemProxyMode mode, int port, IReadOnlyList<string> directSuffixes)
    {
        if (mode is not (SystemProxyMode.Set or SystemProxyMode.Pac)) return;
        using var key = Registry.CurrentUser.CreateSubKey(SettingsKey);
        // An older session file is a crashed run's: it holds the user's own settings, so it is kept.
        if (!File.Exists(_sessionPath))
        {
            var saved = new Saved(key.GetValue("ProxyEnable") as int?, key.GetValue("ProxyServer") as string,
                key.GetValue("ProxyOverride") as string, key.GetValue("AutoConfigURL") as string);
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
            File.WriteAllText(_sessionPath, JsonSerializer.Serialize(saved));
        }
        var suffixes = directSuffixes.Select(s => s.Trim().TrimStart('.')).Where(s => s.Length > 0).ToList();
        if (mode == SystemProxyMode.Set)
        {
            key.SetValue("ProxyServer", $"127.0.0.1:{port}");
            key.SetValue("ProxyOverride", string.Join(";", suffixes.SelectMany(s => new[] { s, "*." + s }).Prepend("<local>")));
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            key.DeleteValue("AutoConfigURL", false);
        }
        else
        {
            var pac = "function FindProxyForURL(url, host) {\n"
                + "  if (isPlainHostName(host)) return \"DIRECT\";\n"
                + string.Concat(suffixes.Select(s => $"  if (host == \"{s}\" || dnsDomainIs(host, \".{s}\")) return \"DIRECT\";\n"))
                + $"  return \"PROXY 127.0.0.1:{port}\";\n}}\n";
            key.SetValue("AutoConfigURL", $"http://127.0.0.1:{ServePac(pac)}/proxy.pac");
            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        }
        Refresh();
    }

    /// <summary>Puts back what Apply replaced; nothing when no session file is left.</summary>
    public void Restore()
    {
        _pac?.Cancel();
        _pac = null;
        if (!File.Exists(_sessionPath)) return;
        var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_sessionPath));
        if (saved != null)
        {
            using var key = Registry.CurrentUser.CreateSubKey(SettingsKey);
            void Put(string name, object? value, RegistryValueKind kind)
            {
                if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value, kind);
            }
            Put("ProxyEnable", saved.ProxyEnable, RegistryValueKind.DWord);
            Put("ProxyServer", saved.ProxyServer, RegistryValueKind.String);
            Put("ProxyOverride", saved.ProxyOverride, RegistryValueKind.String);
            Put("AutoConfigURL", saved.AutoConfigURL, RegistryValueKind.String);
            Refresh();
        }
        File.Delete(_sessionPath);
    }

    /// <summary>Manual proxy, PAC and automatic detection off.</summary>
    public void Clear()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
        {
            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            key.DeleteValue("AutoConfigURL", false);
        }
        // Auto-detect lives in a binary blob: byte 8 holds the flags, 0x08 is "detect automatically";
        // bytes 4..7 are a counter that must grow for Windows to take the change.
        using (var connections = Registry.CurrentUser.CreateSubKey(ConnectionsKey))
        {
            if (connections.GetValue("DefaultConnectionSettings") is byte[] blob && blob.Length > 8)
            {
                blob[8] &= unchecked((byte)~0x08);
                BitConverter.GetBytes(BitConverter.ToInt32(blob, 4) + 1).CopyTo(blob, 4);
                connections.SetValue("DefaultConnectionSettings", blob, RegistryValueKind.Binary);
            }
        }
        Refresh();
    }

    static void Refresh()
    {
        InternetSetOption(0, 39, 0, 0); // INTERNET_OPTION_SETTINGS_CHANGED
        InternetSetOption(0, 37, 0, 0); // INTERNET_OPTION_REFRESH
    }

    /// <summary>Answers every request on a loopback port with the PAC text until Restore.</summary>
    int ServePac(string pac)
    {
        _pac?.Cancel();
        var stop = _pac = new CancellationTokenSource();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        stop.Token.Register(listener.Stop);
        var body = Encoding.UTF8.GetBytes(pac);
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using var client = await listener.AcceptTcpClientAsync(stop.Token);
                    var stream = client.GetStream();
                    await stream.ReadAsync(new byte[4096], stop.Token);
                    await stream.WriteAsync(head, stop.Token);
                    await stream.WriteAsync(body, stop.Token);
                }
                // A broken request is dropped; a stopped listener ends the loop through the token.
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
