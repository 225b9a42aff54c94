using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// Gives every data-grid column at least the width of its (translated) header, so no header is
/// cut off however narrow the column was declared.
/// </summary>
internal static class DataGridHeaderSizing
{
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
            return;

        _registered = true;
        EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
    }

    /// <summary>
    /// Headers load after their grid, whose Loaded handler has already translated the header text.
    /// </summary>
    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGridColumnHeader { Column: { } column } header)
            return;

        header.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        column.MinWidth = Math.Max(column.MinWidth, Math.Ceiling(header.DesiredSize.Width));
    }
}
