namespace VelteLio.Domain;

public sealed class CompanyProfile
{
    /// <summary>
    /// Defaults to 1 rather than 0, so a new profile object already carries that key.
    /// </summary>
    public int Id { get; set; } = 1;
    public string CompanyName { get; set; } = string.Empty;
    public string ContactPerson { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string HouseNo { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string CountryCode { get; set; } = "CH";
    public string Iban { get; set; } = string.Empty;
    public string? QrIban { get; set; }
    public string DefaultCurrency { get; set; } = "CHF";
    /// <summary>
    /// Stored as text. PdfThemeColor.NormalizeOrDefault turns an invalid value into the default
    /// blue.
    /// </summary>
    public string PdfAccentColor { get; set; } = PdfThemeColor.Default;
    public string? VatNumber { get; set; }
    public string? EnterpriseId { get; set; }
    public string? Website { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? LogoBase64 { get; set; }
    public string? LogoMimeType { get; set; }
    public int PaymentTermsDays { get; set; } = 30;
    public bool IsVatLiable { get; set; } = true;
    /// <summary>
    /// A percentage, so 8.1 means 8.1 %, not 0.081.
    /// </summary>
    public decimal DefaultVatRate { get; set; } = 8.1m;
    public RecipientAddressPosition RecipientAddressPosition { get; set; } = RecipientAddressPosition.Right;
}

/// <summary>
/// PDF accent colours in #RRGGBB form; anything else falls back to the default blue.
/// </summary>
public static class PdfThemeColor
{
    public const string Default = "#1565C0";

    public static string NormalizeOrDefault(string? color) => TryNormalize(color, out var normalized) ? normalized : Default;

    public static bool TryNormalize(string? color, out string normalized)
    {
        // Set before validation, so a caller that ignores the false result still gets a usable
        // colour.
        normalized = Default;
        // Trims first and then strips every leading '#': " #1565c0 " becomes "1565c0".
        var value = color?.Trim().TrimStart('#') ?? string.Empty;
        // A three-digit form such as "#FFF" is refused. Both upper and lower case hex digits pass.
        if (value.Length != 6 || !value.All(Uri.IsHexDigit)) return false;
        normalized = "#" + value.ToUpperInvariant();
        return true;
    }
}
