using System.Windows;

namespace VelteLio.Wpf.Infrastructure;

internal static partial class ThemeMessageBox
{
    /// <summary>
    /// The results of a button set in the order they are shown; the first one is the fallback
    /// default.
    /// </summary>
    internal static MessageBoxResult[] ButtonsFor(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
        MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
        MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
        _ => [MessageBoxResult.OK],
    };
}
