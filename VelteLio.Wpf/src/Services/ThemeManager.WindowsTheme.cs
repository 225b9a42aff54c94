/*
 * Reports whether Windows is set to dark mode for apps by reading the current user's
 * AppsUseLightTheme registry value, where 0 means dark.
 */
using Microsoft.Win32;

namespace VelteLio.Wpf.Services;

internal static class WindowsThemeDetector
{
    private const string PersonalizeKeyPath =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AppsUseLightThemeValueName = "AppsUseLightTheme";

    public static bool IsDarkModeEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var value = Registry.GetValue(PersonalizeKeyPath, AppsUseLightThemeValueName, null);
            // Both integer widths are accepted. A missing value, any other type, a non-Windows
            // system or an exception all return false, so callers then treat the system as light.
            return value switch
            {
                int intValue => intValue == 0,
                long longValue => longValue == 0,
                _ => false
            };
        }
        catch (Exception)
        {
            return false;
        }
    }
}
