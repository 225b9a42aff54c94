/*
 * Turns a license's key/value fields into multi-line text with one "Label: value" line per
 * non-blank field. Fields are sorted by a fixed rank, then by key name. Labels come from AppText
 * resources chosen per key, and keys without their own resource get a generic technical label.
 * Date-like values that parse are shown in local time, and the short overload uses
 * AppText.CurrentUICulture.
 */
namespace VelteLio.Application.Services.Licensing;

using System.Globalization;

/// <summary>
/// Creates a user-facing license inspection text from validated payload fields.
/// </summary>
internal static class LicenseDisplayFormatter
{
    public static string Format(LicenseModel license, string productDisplayName)
        => Format(license, productDisplayName, AppText.CurrentUICulture);

    public static string Format(LicenseModel license, string productDisplayName, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(culture);

        // Blank values are dropped before sorting. Known keys rank 0–13 and all unknown keys share
        // rank 100, so unknown keys come last and sort among themselves alphabetically, ignoring
        // case: "Alpha" comes before "zeta", and both come after "versionmajor".
        var lines = license.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Value))
            .OrderBy(field => FieldOrder(field.Key))
            .ThenBy(field => field.Key, StringComparer.OrdinalIgnoreCase)
            .Select(field => $"{FieldLabel(field.Key, culture)}: {DisplayValue(field.Key, field.Value, productDisplayName, culture)}");
        return string.Join(Environment.NewLine, lines);
    }

    private static string DisplayValue(string key, string value, string productDisplayName, CultureInfo culture)
    {
        var normalizedValue = value.Trim();
        // Because blank fields are filtered out in Format, this fallback to productDisplayName is
        // reached only when DisplayValue is called with a blank product value.
        if (string.Equals(key, "product", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(normalizedValue) ? productDisplayName : normalizedValue;
        }

        // A value without an offset is taken as UTC and then converted to the machine's local
        // time. It is printed with the culture's general short date/time pattern. Values that fail
        // to parse fall through and are shown as the trimmed raw text.
        if (IsDateField(key)
            && DateTimeOffset.TryParse(normalizedValue, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowInnerWhite
                                                  | DateTimeStyles.AllowLeadingWhite
                                                  | DateTimeStyles.AllowTrailingWhite,
                   out var timestamp))
        {
            return timestamp.ToLocalTime().ToString("g", culture);
        }

        return normalizedValue;
    }

    /// <summary>
    /// Keys and aliases here mirror the switch in FieldLabel, so a field added to one should be
    /// added to the other.
    /// </summary>
    private static int FieldOrder(string key) => key.ToLowerInvariant() switch
    {
        "product" => 0,
        "edition" => 1,
        "licensedcompanyname" => 2,
        "maxtenants" => 3,
        "licenseid" => 4,
        "name" => 5,
        "mail" or "email" => 6,
        "licensenr" or "licensenumber" => 7,
        "order" => 8,
        "created" or "creationdate" => 9,
        "timestamp" => 10,
        "validfrom" => 11,
        "payloadversion" => 12,
        "versionmajor" => 13,
        _ => 100
    };

    private static string FieldLabel(string key, CultureInfo culture)
    {
        var resourceName = key.ToLowerInvariant() switch
        {
            "product" => "LicenseFieldProduct",
            "edition" => "LicenseFieldEdition",
            "licensedcompanyname" => "LicenseFieldCompany",
            "maxtenants" => "LicenseFieldMaxTenants",
            "licenseid" => "LicenseFieldLicenseId",
            "name" => "LicenseFieldName",
            "mail" or "email" => "LicenseFieldEmail",
            "licensenr" or "licensenumber" => "LicenseFieldNumber",
            "order" => "LicenseFieldOrder",
            "created" or "creationdate" => "LicenseFieldCreated",
            "timestamp" => "LicenseFieldTimestamp",
            "validfrom" => "LicenseFieldValidFrom",
            "payloadversion" => "LicenseFieldPayloadVersion",
            "versionmajor" => "LicenseFieldVersionMajor",
            _ => (string?)null
        };
        // For an unrecognised key, the technical resource text is used as a format string, and the
        // raw key is passed to it as its argument.
        return resourceName is null
            ? string.Format(culture, AppText.T("LicenseFieldTechnical", culture), key)
            : AppText.T(resourceName, culture);
    }

    private static bool IsDateField(string key)
        => key.Equals("timestamp", StringComparison.OrdinalIgnoreCase)
           || key.Equals("validfrom", StringComparison.OrdinalIgnoreCase)
           || key.Equals("creationdate", StringComparison.OrdinalIgnoreCase)
           || key.Equals("created", StringComparison.OrdinalIgnoreCase);
}
