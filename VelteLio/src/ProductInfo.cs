/*
 * Holds fixed product and vendor details as constants and works out the version string shown to
 * users from the executing assembly's attributes.
 */
using System.Reflection;

namespace VelteLio;

internal static class ProductInfo
{
    public const string ProductName = "QR Faktura";
    public const string ProductWebsite = "https://veltelio.example/";
    public const string CompanyName = "Muster Firma AG";
    public const string CompanyWebsite = "https://www.vendor.example/";
    public const string AddressLine1 = "Beispielweg 1";
    public const string AddressLine2 = "8000 Musterstadt";
    public const string Country = "Schweiz";
    public const string Uid = "CHE-000.000.000";
    public const string Copyright = "Copyright © Muster Firma AG";

    /// <summary>
    /// Tries the informational version first, then the file version, then the assembly name's
    /// version. Blank values are skipped at each step, and a hardcoded fallback is used when the
    /// assembly has no version.
    /// </summary>
    public static string Version
    {
        get
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                return StripBuildMetadata(informationalVersion);
            }

            string? fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (!string.IsNullOrWhiteSpace(fileVersion))
            {
                return fileVersion;
            }

            return assembly.GetName().Version?.ToString() ?? "1.0.0";
        }
    }

    /// <summary>
    /// Cuts the string at the first '+' to drop build metadata, so "core+meta" becomes "core". A
    /// '+' at index 0 leaves the string unchanged, so the result is never empty.
    /// </summary>
    private static string StripBuildMetadata(string version)
    {
        int plusIndex = version.IndexOf('+', StringComparison.Ordinal);
        return plusIndex > 0 ? version[..plusIndex] : version;
    }
}
