/*
 * List entry that stands for automatic selection and shows the current pick's title, timing and
 * brushes in place of its own. Callers push new state through Update, which raises change
 * notifications for every derived display property so bound views refresh.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace VpnClient;

// Синтетический элемент списка «⚡ Авто (лучший)». Update меняет его на месте.
public sealed class AutoServerItem : IServerItem, INotifyPropertyChanged
{
    public IServerItem? Pick { get; private set; }
    public int? PickMs { get; private set; }
    public bool Checking { get; private set; }

    public void Update(IServerItem? pick, int? ms, bool checking)
    {
        Pick = pick;
        PickMs = ms;
        Checking = checking;
        NotifyPing();
    }

    public string Title => "⚡ Авто (лучший)";
    public string Subtitle => AutoPicker.Label(Pick, PickMs, Checking);
    public string Badge => "";
    public double CardOpacity => 1;
    public Visibility SubtitleVisibility => Visibility.Visible;
    public Visibility BadgeVisibility => Visibility.Collapsed;

    /// <summary>
    /// With no pick, colours come from CardArt for an empty key.
    /// </summary>
    public Brush FlagBrush => Pick?.FlagBrush ?? CardArt.Flag("");
    public Brush AccentBrush => Pick?.AccentBrush ?? CardArt.Accent("");

    /// <summary>
    /// Shows an ellipsis while checking and nothing when no timing is known.
    /// </summary>
    public string PingText => Checking ? "…" : (PickMs is int ms ? $"{ms} мс" : "");
    public Brush PingBrush => Pick?.PingBrush ?? Brushes.Gray;
    /// <summary>
    /// This entry has no endpoint of its own; its timing arrives through Update.
    /// </summary>
    public (string Host, int Port)? PingEndpoint => null;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void NotifyPing()
    {
        foreach (var p in new[] { nameof(Subtitle), nameof(PingText), nameof(PingBrush), nameof(FlagBrush),
            nameof(AccentBrush) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    public override string ToString() => Title;
}
