/*
 * Reads, writes and deletes a single string value under an HKEY_CURRENT_USER subkey, and each call
 * opens and disposes its own key.
 */
using Microsoft.Win32;

namespace VelteLio.Application.Services.Licensing;

// Handles the CurrentUser license cache paths.
internal static class RegistryHelper
{
    /// <summary>
    /// Creates the whole key path if it is missing; the exception is raised only when the key
    /// cannot be opened.
    /// </summary>
    public static void WriteToRegistry(string keyPath, string paramName, string value)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath)
            ?? throw new InvalidOperationException(AppText.T("ErrorRegistryKeyOpenFailed"));
        key.SetValue(paramName, value, RegistryValueKind.String);
    }

    public static string? ReadFromRegistry(string keyPath, string paramName)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath);
        // Returns null when the key or value is absent or the value is not a string.
        return key?.GetValue(paramName) as string;
    }

    public static void DeleteFromRegistry(string keyPath, string paramName)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
        if (key is null) return;
        // Missing keys or values are ignored, so deleting twice is harmless.
        key.DeleteValue(paramName, throwOnMissingValue: false);
    }
}
