using System.Globalization;
using System.Windows.Data;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// Negates a bound bool in both directions, e.g. IsEnabled bound to IsReadOnly.
/// </summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public static InverseBooleanConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag ? !flag : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag ? !flag : value;
}
