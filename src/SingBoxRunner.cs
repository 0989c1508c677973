using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace VpnClient;

/// <summary>
/// Запускает Xray и sing-box из core\ рядом с exe и следит за ними. Died is raised when a core
/// exits while running, never for a Stop.
/// </summary>
public sealed class SingBoxRunner : IDisposable
{
    public static string DataDir => Path.Combine(AppContext.BaseDirectory, "data");

    /// <summary>
    /// Configs hold the local proxy's credentials and the AmneziaWG keys that the SYSTEM tunnel
    /// service reads, so an elevated run keeps them under ProgramData rather than the user's profile.
    /// </summary>
    public static string ProtectedDir => Path.Combine(Environment.GetFolderPath(IsElevated
        ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "VelroVia");

    public static bool IsElevated => Environment.IsPrivilegedProcess;

    internal static string CorePath(string exe) => Path.Combine(AppContext.BaseDirectory, "core", exe);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>Kills cores left by an earlier run; only those started from this app's core folder.</summary>
    public static void KillOrphans(bool wait)
    {
        foreach (var name in new[] { "xray", "sing-box" })
            foreach (var p in Process.GetProcessesByName(name))
                using (p)
                {
                    try
                    {
                        if (!string.Equals(p.MainModule?.FileName, CorePath(name + ".exe"), StringComparison.OrdinalIgnoreCase)) continue;
                        p.Kill(entireProcessTree: true);
                        if (wait) p.WaitForExit(3000);
                    }
                    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                }
    }

    readonly object _gate = new();
    readonly Queue<string> _lastLines = new();
    Process? _xray, _singBox;
    /// <summary>Set once both cores are up; an exit before that is a failed start, not a death.</summary>
    bool _running;

    public event Action<string>? LogLine;
    public event Action<string>? Died;

    public bool IsRunning
    {
        get { lock (_gate) return _xray is { HasExited: false } && _singBox is { HasExited: false }; }
    }

    /// <summary>
    /// Writes both configs and starts Xray, then sing-box. Fails with the core's own last lines
    /// when one exits at once, or when a local port it should open stays closed.
    /// </summary>
    public void Start(string xrayJson, string singBoxJson, int socksPort, int? mixedPort, bool useTun)
    {
        Stop();
        Directory.CreateDirectory(ProtectedDir);
        var xrayConfig = Path.Combine(ProtectedDir, "xray.json");
        var singBoxConfig = Path.Combine(ProtectedDir, "sing-box.json");
        File.WriteAllText(xrayConfig, xrayJson);
        File.WriteAllText(singBoxConfig, singBoxJson);
        lock (_gate) _lastLines.Clear();
        try
        {
            var xray = Launch("xray.exe", xrayConfig);
            lock (_gate) _xray = xray;
            WaitReady(xray, "Xray", socksPort);
            var singBox = Launch("sing-box.exe", singBoxConfig);
            lock (_gate) _singBox = singBox;
            // The TUN adapter takes a moment to come up; without a port to probe, staying alive is the sign.
            WaitReady(singBox, "sing-box", mixedPort, useTun ? 1500 : 700);
            lock (_gate) _running = true;
            if (xray.HasExited || singBox.HasExited) throw new InvalidOperationException("Ядро остановилось при запуске. " + LastLines());
        }
        catch
        {
            Stop();
            throw;
        }
    }

    Process Launch(string exe, string config)
    {
        var path = CorePath(exe);
        if (!File.Exists(path)) throw new InvalidOperationException($"Не найден компонент {exe}: переустановите приложение");
        var psi = new ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(path)!,
            ArgumentList = { "run", "-c", config },
        };
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) => Log(e.Data);
        p.ErrorDataReceived += (_, e) => Log(e.Data);
        p.Exited += (_, _) => OnExited(p, exe);
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    void Log(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (_gate)
        {
            _lastLines.Enqueue(line);
            while (_lastLines.Count > 5) _lastLines.Dequeue();
        }
        LogLine?.Invoke(line);
    }

    string LastLines()
    {
        lock (_gate) return string.Join(Environment.NewLine, _lastLines);
    }

    void WaitReady(Process p, string name, int? port, int aliveMs = 0)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(port is null ? aliveMs : 5000);
        while (DateTime.UtcNow < deadline)
        {
            if (p.WaitForExit(100))
            {
                p.WaitForExit(); // lets the redirected output drain, so the last lines are complete
                throw new InvalidOperationException($"{name} завершился при запуске: {LastLines()}".Trim());
            }
            if (port is int open && PortOpen(open)) return;
        }
        if (port is not null) throw new InvalidOperationException($"{name} не открыл локальный порт {port}. {LastLines()}".Trim());
    }

    internal static bool PortOpen(int port)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(IPAddress.Loopback, port).Wait(200) && client.Connected;
        }
        catch (AggregateException) { return false; }
    }

    void OnExited(Process p, string exe)
    {
        lock (_gate)
        {
            if (!_running || (p != _xray && p != _singBox)) return;
        }
        // Give the output readers a moment so the message carries the core's last words.
        Thread.Sleep(100);
        Stop();
        Died?.Invoke($"{exe} остановился. {LastLines()}".Trim());
    }

    public void Stop()
    {
        Process? xray, singBox;
        lock (_gate)
        {
            _running = false;
            (xray, singBox) = (_xray, _singBox);
            _xray = _singBox = null;
        }
        // sing-box first, so the tunnel never outlives the proxy it forwards to.
        foreach (var p in new[] { singBox, xray })
        {
            if (p == null) continue;
            try { if (!p.HasExited) { p.Kill(entireProcessTree: true); p.WaitForExit(3000); } }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            p.Dispose();
        }
        foreach (var f in new[] { "xray.json", "sing-box.json" })
            try { File.Delete(Path.Combine(ProtectedDir, f)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public void Dispose() => Stop();
}
