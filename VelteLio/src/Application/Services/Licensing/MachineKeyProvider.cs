/*
 * Derives a per-machine key by reading identifiers from the local-machine registry on Windows,
 * normalizing them and hashing them with SHA-256. ReadHardwareIdentifiers tries the hardware-id
 * values first and reads BIOS, board and MachineGuid values only when none are found.
 * AddRegistryValues adds each value as "name:value" and logs read failures instead of throwing.
 * GetMachineKey uses the machine name when nothing could be read.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VelteLio.Application.Services.Licensing;

internal static class MachineKeyProvider
{
    private const string HardwareKeyPrefix = "VelteLio-HW-v1-";
    public static string GetMachineKey()
    {
        List<string> hardwareIdentifiers = ReadHardwareIdentifiers();
        // This branch runs on non-Windows systems or when every key is missing or unreadable, so
        // the key then changes if the computer is renamed.
        if (hardwareIdentifiers.Count == 0)
            hardwareIdentifiers.Add("FALLBACK:" + Environment.MachineName);

        // Blank entries are dropped, duplicates are removed after normalization and the rest are
        // sorted ordinally, so read order and letter case do not change the hash. For example,
        // "b:x", "A:y", "a:y" becomes "A:Y\nB:X".
        string source = string.Join(
            "\n",
            hardwareIdentifiers
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(Normalize)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal));

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        // The result is the prefix followed by 64 uppercase hex characters from the 32-byte
        // digest.
        return HardwareKeyPrefix + Convert.ToHexString(hash);
    }

    private static List<string> ReadHardwareIdentifiers()
    {
        List<string> values = [];
        if (!OperatingSystem.IsWindows())
            return values;

        // Keep the fingerprint stable across user profile changes on the same PC.
        AddRegistryValues(values, @"HARDWARE\DESCRIPTION\System\BIOS", "ComputerHardwareId");
        // The second location is read only when the BIOS key gave no ComputerHardwareId.
        if (values.Count == 0)
            AddRegistryValues(values, @"SYSTEM\CurrentControlSet\Control\SystemInformation", "ComputerHardwareId", "ComputerHardwareIds");
        // Finding any hardware id ends the search, so an id-based key never includes the
        // descriptive fields or MachineGuid.
        if (values.Count > 0)
            return values;

        AddRegistryValues(
            values,
            @"HARDWARE\DESCRIPTION\System\BIOS",
            "SystemManufacturer",
            "SystemProductName",
            "SystemSKU",
            "SystemFamily",
            "BaseBoardManufacturer",
            "BaseBoardProduct");
        AddRegistryValues(values, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        return values;
    }

    private static void AddRegistryValues(List<string> target, string subKeyPath, params string[] valueNames)
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKeyPath);
            if (key is null) return;

            foreach (string valueName in valueNames)
            {
                // Only string and string-array values count; other value kinds are skipped. The
                // value-name prefix keeps equal text stored under different names distinct.
                object? rawValue = key.GetValue(valueName);
                if (rawValue is string single)
                {
                    if (!string.IsNullOrWhiteSpace(single)) target.Add($"{valueName}:{single}");
                    continue;
                }
                if (rawValue is string[] many)
                {
                    foreach (string item in many.Where(item => !string.IsNullOrWhiteSpace(item))) target.Add($"{valueName}:{item}");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Access and IO failures only log a warning, and any values already added to target
            // stay in it.
            AppLog.Warning($"Could not read hardware identifier registry key '{subKeyPath}'. Reason={ex.GetType().Name}",
                "/_/src/VelteLio.Core/Application/Services/Licensing/MachineKeyProvider.cs");
        }
        catch (Exception ex)
        {
            // Any other exception is logged and swallowed, so a failure on one key never stops key
            // generation.
            AppLog.Error($"Unexpected failure while reading hardware identifier registry key '{subKeyPath}'.", ex,
                "/_/src/VelteLio.Core/Application/Services/Licensing/MachineKeyProvider.cs");
        }
    }

    /// <summary>
    /// For example, " abc\r" becomes "ABC".
    /// </summary>
    private static string Normalize(string value) => value.Trim().Replace("\r", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
}
