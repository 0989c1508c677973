/*
 * A Grid that stacks the design host's browser element under a hidden fallback notice and relays
 * the host's callbacks as the view's own events. Render hands each state snapshot straight to the
 * host, and the host is disposed when the dispatcher shuts down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VpnClient;

/// <summary>
/// Лицо окна: страница в WebView2 через OriginalDesignHost, а если её не показать — простой текст.
/// </summary>
public sealed class GarvebexDesktopView : Grid
{
    readonly TextBlock _fallback = new()
    {
        Text = "Не удалось показать интерфейс. Установите Microsoft Edge WebView2 Runtime и перезапустите приложение.",
        Foreground = Brushes.White, FontSize = 14, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
    };

    internal OriginalDesignHost Design { get; }

    public event Action<bool>? ServerScreenChanged;
    public event Action<bool>? LightCaptionChanged;
    public event Action<GarvebexDesktopAction>? ActionRequested;
    public event Action<string>? ServerSelected;

    public GarvebexDesktopView()
    {
        // The third callback hides the notice and the fourth shows it. The others raise the
        // matching events, which are null-checked because nothing has to be subscribed.
        Design = new OriginalDesignHost(
            action => ActionRequested?.Invoke(action),
            id => ServerSelected?.Invoke(id),
            () => _fallback.Visibility = Visibility.Collapsed,
            () => _fallback.Visibility = Visibility.Visible,
            light => LightCaptionChanged?.Invoke(light),
            servers => ServerScreenChanged?.Invoke(servers));
        Children.Add(Design.Element);
        // Added last, so when visible it draws above the browser element.
        Children.Add(_fallback);
        Dispatcher.ShutdownStarted += (_, _) => Design.Dispose();
    }

    public void Render(GarvebexDesktopState state) => Design.Render(state);
}
