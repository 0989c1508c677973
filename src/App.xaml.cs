/*
 * Application entry point. It keeps a single instance, forwards import links to a running copy,
 * and removes this app's tunnel services at startup, on exit, and on crash or session end. A named
 * mutex decides which process owns the window, while later processes hand their argument over
 * through InstanceBridge and exit.
 */
using System.Windows;
using Microsoft.Win32;

namespace VpnClient;

public partial class App : Application
{
    System.Threading.Mutex? _single;
    InstanceBridge? _bridge;

    static void CleanupTunnels()
    {
        try { SingBoxRunner.KillOrphans(true); } catch { }
        try { AmneziaWgBackend.CleanupOrphans(); } catch { }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Headless mode runs only the tunnel cleanup, with no window and no mutex.
        if (e.Args.Contains("--cleanup"))
        {
            CleanupTunnels();
            Shutdown();
            return;
        }
        var link = e.Args.FirstOrDefault(ImportLink.LooksLikeImport);

        _single = new System.Threading.Mutex(true, "Local\\VelroVia.SingleInstance", out var createdNew);
        // A non-owner waits up to 1.5 s in case the previous instance is just exiting. Only if the
        // mutex still isn't acquired is the link or "show" forwarded, with a message box when
        // forwarding fails.
        if (!createdNew && !_single.WaitOne(1500))
        {
            if (!InstanceBridge.Send(link ?? "show"))
                MessageBox.Show("Garvebex Boost уже запущен (значок в области уведомлений).", "Garvebex Boost", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            ex.Handled = true; CleanupTunnels();
            MessageBox.Show("Произошла ошибка. Приложение будет закрыто.", "Garvebex Boost", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(1);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, _) => CleanupTunnels();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => CleanupTunnels();
        SessionEnding += (_, _) => { ((MainWindow?)MainWindow)?.AllowExit(); CleanupTunnels(); };

        // Removes tunnels left by an earlier run that ended without cleanup.
        CleanupTunnels();
        ImportLink.Register();
        base.OnStartup(e);

        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        _bridge = new InstanceBridge();
        // Messages arrive off the UI thread, so they are marshalled to the dispatcher before
        // touching the window.
        _bridge.Received += msg => Dispatcher.BeginInvoke(() =>
        {
            if (msg == "show") { window.ShowFromTrayPublic(); return; }
            if (ImportLink.LooksLikeImport(msg)) window.HandleImport(msg);
        });
        _bridge.StartServer();

        // The import is deferred until Loaded so it runs against a fully loaded window.
        if (link != null) window.Loaded += (_, _) => window.HandleImport(link);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _bridge?.Dispose();
        CleanupTunnels();
        // This is wrapped because ReleaseMutex throws when the calling thread does not own the
        // mutex.
        try { _single?.ReleaseMutex(); _single?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
