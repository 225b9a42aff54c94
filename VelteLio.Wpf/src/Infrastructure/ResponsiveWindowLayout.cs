using System.Windows;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// Keeps every window within the screen: a window larger than the work area is shrunk to it and
/// moved back onto the desktop, so fixed XAML sizes still fit small or scaled displays.
/// </summary>
internal static class ResponsiveWindowLayout
{
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
            return;

        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window { WindowState: WindowState.Normal } window)
            return;

        var area = SystemParameters.WorkArea;
        var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        window.MinWidth = Math.Min(window.MinWidth, area.Width);
        window.MinHeight = Math.Min(window.MinHeight, area.Height);
        if (window.ActualWidth > area.Width)
            window.Width = area.Width;
        if (window.ActualHeight > area.Height)
            window.Height = area.Height;

        // The desktop spans every monitor, so a window on a second screen stays there.
        var width = Math.Min(window.ActualWidth, area.Width);
        var height = Math.Min(window.ActualHeight, area.Height);
        if (!double.IsNaN(window.Left))
            window.Left = Math.Clamp(window.Left, desktop.Left, Math.Max(desktop.Left, desktop.Right - width));
        if (!double.IsNaN(window.Top))
            window.Top = Math.Clamp(window.Top, desktop.Top, Math.Max(desktop.Top, desktop.Bottom - height));
    }
}
