using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace VpnClient
{
  internal sealed partial class OriginalDesignHost
  {
    /// <summary>The page's folder beside the exe, served under Host.</summary>
    private static readonly string PageFolder = Path.Combine(AppContext.BaseDirectory, "ui");

    private async void Loaded(object sender, RoutedEventArgs e)
    {
      // Loaded fires again whenever the view re-enters the tree; the browser is set up once.
      if (started) return;
      started = true;
      try
      {
        // The default data folder sits beside the exe, which is not writable under Program Files.
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VpnClient", "WebView2");
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, data);
        await view.EnsureCoreWebView2Async(environment);
        if (disposed) return;
        CoreWebView2 core = view.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(Host, PageFolder, CoreWebView2HostResourceAccessKind.Deny);
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) => FilterResource(environment, args);
        core.WebMessageReceived += (s, a) => Message(s!, a);
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.ProcessFailed += OnProcessFailed;
        core.NewWindowRequested += OnNewWindowRequested;
        core.DownloadStarting += OnDownloadStarting;
        DispatcherTimer retune = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(15) };
        retune.Tick += (_, _) => Retune(retune);
        retune.Start();
        core.Navigate(Page);
      }
      catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException or IOException or UnauthorizedAccessException)
      {
        // No runtime, or a browser that would not start: the view shows its plain text instead.
        fallback();
      }
    }
  }
}
