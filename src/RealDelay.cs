/*
 * Measures one server's real delay by starting a short-lived Xray for it on a free loopback port,
 * with random SOCKS credentials in a config file unique to this call. Once that port accepts
 * connections, one HTTP GET is timed through it. The result is the elapsed milliseconds or a
 * negative code. The core is killed and its config deleted on every exit path.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;

namespace VpnClient;

/// <summary>
/// Настоящая задержка сервера: короткоживущий Xray для него и один HTTP-запрос через него.
/// Gives milliseconds, or PingService's negative codes: -1 no answer in time, -2 not measured,
/// -3 the server does not work.
/// </summary>
public static class RealDelay
{
    public const string ProbeUrl = "https://www.gstatic.com/generate_204";

    public static async Task<int> CheckAsync(ServerProfile server, CancellationToken ct, int timeoutMs)
    {
        var exe = SingBoxRunner.CorePath("xray.exe");
        // With an unsupported server or no xray.exe, nothing is started.
        if (!server.Supported || !File.Exists(exe)) return PingService.NotMeasured;
        int port = SingBoxRunner.FreePort();
        string user = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
        string pass = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        Directory.CreateDirectory(SingBoxRunner.ProtectedDir);
        // A fresh GUID per call keeps concurrent probes from sharing one config file.
        var config = Path.Combine(SingBoxRunner.ProtectedDir, $"probe-{Guid.NewGuid():N}.json");
        File.WriteAllText(config, XrayConfigBuilder.Build(server, port, user, pass));
        using var xray = Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)!,
            ArgumentList = { "run", "-c", config },
        })!;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers both the wait for the port and the request. It expiring gives -1,
        // while the caller's own cancellation propagates as an exception.
        timeout.CancelAfter(timeoutMs);
        try
        {
            while (!SingBoxRunner.PortOpen(port))
            {
                // A core that dies before opening its port counts as a failed server rather than
                // waiting out the deadline.
                if (xray.HasExited) return PingService.Failed;
                await Task.Delay(50, timeout.Token);
            }
            var proxy = new WebProxy($"socks5://127.0.0.1:{port}") { Credentials = new NetworkCredential(user, pass) };
            using var http = new HttpClient(new SocketsHttpHandler { Proxy = proxy, UseProxy = true, AllowAutoRedirect = false });
            // Core startup is not timed. The clock stops at the response headers, and Max(1, …)
            // keeps a 0 ms reading positive.
            var sw = Stopwatch.StartNew();
            using var response = await http.GetAsync(ProbeUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            return (int)Math.Max(1, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return -1; }
        catch (HttpRequestException) { return PingService.Failed; }
        finally
        {
            try { xray.Kill(entireProcessTree: true); xray.WaitForExit(2000); } catch (InvalidOperationException) { }
            try { File.Delete(config); } catch (IOException) { }
        }
    }
}
