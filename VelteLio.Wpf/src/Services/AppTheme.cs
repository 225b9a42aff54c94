/*
 * Enumerates four theme values, numbered from zero in declaration order.
 */
using System.Windows;

namespace VelteLio.Wpf.Services;

public enum AppTheme
{
    Light,
    Dark,
    HighContrast,
    VelteLioBlue
}
