using System.Windows;

namespace VpnClient;

/// <summary>
/// Модель одной записи в списке «Исключения» раздела «Маршруты».
/// </summary>
public sealed class AppEntry
{
    public string Display { get; init; } = "";
    public string Exe { get; init; } = "";
    /// <summary>
    /// Collapsed by default, so the remove button shows only for entries that set it to Visible.
    /// </summary>
    public Visibility RemoveVisibility { get; init; } = Visibility.Collapsed;
}
