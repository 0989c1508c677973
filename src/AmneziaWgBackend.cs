/*
 * Installs a WireGuard-style config as a Windows tunnel service by driving the bundled
 * amneziawg.exe and sc.exe, then removes it again. Start checks the exe hash, tears down any
 * earlier tunnel, writes the config into ConfDir, reinstalls the service, switches it to manual
 * start and polls until a network adapter with the tunnel's name is up. Stop and CleanupOrphans
 * treat every service matching TunnelServiceName as this app's, so both sweep all such services
 * and config files, not only the current one. ActiveTunnel and _confPath hold the per-instance
 * state that Stop undoes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace VpnClient;

// AmneziaWG (Windows): amneziawg.exe поставляется в core\amneziawg. Конфиг ставится как служба
// туннеля AmneziaWGTunnel$<туннель>.
public sealed class AmneziaWgBackend
{
    // сверка по SHA-256 на каждый запуск: не запустим подменённый/битый exe
    public const string ExeSha256 = "ba446f6e1a4093e43a65d6ff45f4b8c7b6485dc419327eedaa1a218549740e3a";

    /// <summary>
    /// Group 2 captures the tunnel name that AwgParser produces, "garvebex-" plus 8 lowercase hex
    /// digits. The match is case-sensitive and accepts both service prefixes.
    /// </summary>
    static readonly Regex TunnelServiceName = new(@"^(AmneziaWG|WireGuard)Tunnel\$(garvebex-[0-9a-f]{8})$", RegexOptions.Compiled);

    /// <summary>
    /// Path of the config written by the last Start. TryDeleteConf deletes it and resets this to
    /// null.
    /// </summary>
    string? _confPath;

    public string? ActiveTunnel { get; private set; }
    public bool IsAvailable => File.Exists(ExePath);

    public static string ExePath => Path.Combine(AppContext.BaseDirectory, "core", "amneziawg", "amneziawg.exe");

    static string ConfDir => Path.Combine(SingBoxRunner.ProtectedDir, "awg");

    // с таймаутом: зависший amneziawg.exe не должен навсегда подвесить подключение
    static void Run(string args)
    {
        var psi = new ProcessStartInfo(ExePath, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
        };
        using var p = Process.Start(psi)!;
        // Both output streams are read asynchronously before waiting, so a full pipe buffer cannot
        // block the child while we wait on it.
        var errTask = p.StandardError.ReadToEndAsync();
        var outTask = p.StandardOutput.ReadToEndAsync();
        // After 20000 ms the whole process tree is killed and the call throws, so a timeout
        // reaches callers' catch blocks like any other failure.
        if (!p.WaitForExit(20000)) { try { p.Kill(entireProcessTree: true); } catch { } throw new InvalidOperationException("AmneziaWG не отвечает"); }
        // A non-zero exit code becomes an exception carrying stderr followed by stdout.
        if (p.ExitCode != 0) throw new InvalidOperationException("AmneziaWG: " + (errTask.Result + outTask.Result).Trim());
    }

    public void Start(AwgProfile profile)
    {
        if (!IsAvailable) throw new InvalidOperationException("Компонент AmneziaWG не найден: переустановите приложение");
        VerifyExe();
        // Stop also runs CleanupOrphans, so every leftover garvebex service and config is removed
        // before the new one is installed.
        Stop();                                                         // не оставлять прежний тоннель
        Directory.CreateDirectory(SingBoxRunner.ProtectedDir);
        Directory.CreateDirectory(ConfDir);

        // The tunnel name comes from the config hash, so reinstalling the same config reuses the
        // same file and service name.
        var confPath = Path.Combine(ConfDir, profile.TunnelName + ".conf");
        using (var fs = new FileStream(confPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs))                            // без BOM: amneziawg ломает первую строку с BOM
            sw.Write(profile.RawConfig);
        _confPath = confPath;

        try
        {
            // Failures are ignored here because usually there is no earlier service to remove.
            try { Run("/uninstalltunnelservice " + profile.TunnelName); } catch { }   // чистая переустановка
            Run("/installtunnelservice \"" + confPath + "\"");          // amneziawgtunnel$<profile.TunnelName>, служба ставится вручную
            // This is set before the remaining steps so that the catch's Stop can uninstall the
            // service if switching to manual start or the adapter wait fails. If installation
            // itself fails, ActiveTunnel stays null and only the orphan sweep runs.
            ActiveTunnel = profile.TunnelName;
            SetManualStart(profile.TunnelName);
            WaitForService(profile.TunnelName);
        }
        catch
        {
            Stop();
            TryDeleteConf();
            throw;
        }
    }

    public void Stop()
    {
        if (ActiveTunnel != null && IsAvailable)
            try { Run("/uninstalltunnelservice " + ActiveTunnel); } catch { }
        ActiveTunnel = null;
        TryDeleteConf();
        try { CleanupOrphans(); } catch { }
    }

    static string RunSc(string args)
    {
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            // The limit is 10000 ms. A timeout or any failure returns an empty string, which
            // ParseTunnelServices turns into an empty list, so callers see it as "no services".
            if (!p.WaitForExit(10000)) { try { p.Kill(entireProcessTree: true); } catch { } return ""; }
            return outTask.Result;
        }
        catch { return ""; }
    }

    public static List<string> ParseTunnelServices(string scQueryOutput)
    {
        var services = new List<string>();
        // Example: "SERVICE_NAME: AmneziaWGTunnel$garvebex-0a1b2c3d" is kept, while
        // "WireGuardTunnel$home" is dropped because it lacks the garvebex tunnel name.
        foreach (Match m in Regex.Matches(scQueryOutput, @"SERVICE_NAME:\s*(\S+)"))
            if (TunnelServiceName.IsMatch(m.Groups[1].Value))
                services.Add(m.Groups[1].Value);
        return services;
    }

    public static List<string> FindTunnelServices() => ParseTunnelServices(RunSc("query type= service state= all"));

    // гасит оставшиеся службы туннелей garvebex-… и удаляет их конфиги
    public static void CleanupOrphans()
    {
        foreach (var service in FindTunnelServices())
        {
            // Group 2 is the bare tunnel name that amneziawg.exe takes for
            // /uninstalltunnelservice.
            var inner = TunnelServiceName.Match(service).Groups[2].Value;
            if (File.Exists(ExePath)) try { Run("/uninstalltunnelservice " + inner); } catch { }
            // This is the fallback when the exe did not remove the service. It runs sc stop, then
            // polls every 250 ms up to 20 times (about 5 s). It issues sc delete once at the ninth
            // poll (about 2 s in), and once more if the service is still listed after the loop.
            if (FindTunnelServices().Contains(service)) { RunSc("stop " + service); for (int i = 0; i < 20 && FindTunnelServices().Contains(service); i++) { if (i == 8) RunSc("delete " + service); Thread.Sleep(250); } if (FindTunnelServices().Contains(service)) RunSc("delete " + service); }
        }
        try
        {
            if (Directory.Exists(ConfDir))
                foreach (var f in Directory.GetFiles(ConfDir, "garvebex-*.conf"))   // конфиги, оставшиеся от убитого процесса
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    static void SetManualStart(string tunnel)
    {
        // Services are matched by the "$<tunnel>" suffix, so both service-name prefixes are
        // covered.
        foreach (var service in FindTunnelServices().Where(s => s.EndsWith("$" + tunnel, StringComparison.OrdinalIgnoreCase)))
        {
            // "demand" means manual start.
            RunSc("config " + service + " start= demand");
        }
    }

    void TryDeleteConf()
    {
        try { if (_confPath != null) File.Delete(_confPath); } catch { }
        _confPath = null;
    }

    static void VerifyExe()
    {
        using var fs = File.OpenRead(ExePath);
        // The hash is compared as lowercase hex against ExeSha256. Any mismatch aborts Start
        // before the exe is ever run.
        if (Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant() != ExeSha256)
            throw new InvalidOperationException("Компонент AmneziaWG повреждён или подменён. Переустановите приложение.");
    }

    // ждём, пока адаптер туннеля поднимется (до ~10 с)
    static void WaitForService(string tunnelName)
    {
        // 40 polls × 250 ms give the ~10 s limit. Success needs an adapter named like the tunnel
        // (ignoring case) that reports Up.
        for (int i = 0; i < 40; i++)
        {
            if (NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.Name.Equals(tunnelName, StringComparison.OrdinalIgnoreCase) && n.OperationalStatus == OperationalStatus.Up))
                return;
            Thread.Sleep(250);
        }
        throw new InvalidOperationException("Туннель AmneziaWG не запустился. Проверьте конфигурацию.");
    }
}
