// Stand-in for Codecrete.SwissQRBill.Generator: the bill data that VelteLio passes to QRBill.Generate.
namespace Codecrete.SwissQRBill.Generator;

public enum Language { DE, FR, IT, EN }

/// <summary>
/// Holds only SVG; the library also has PDF and PNG.
/// </summary>
public enum GraphicsFormat { SVG }

/// <summary>
/// The library also has other sizes, such as QrBillOnly.
/// </summary>
public enum OutputSize { A4PortraitSheet }

public sealed class BillFormat
{
    public Language Language { get; set; } = Language.DE;
    public GraphicsFormat GraphicsFormat { get; set; } = GraphicsFormat.SVG;
    public OutputSize OutputSize { get; set; } = OutputSize.A4PortraitSheet;
}

public sealed class Address
{
    public string? Name { get; set; }
    public string? Street { get; set; }
    public string? HouseNo { get; set; }
    public string? PostalCode { get; set; }
    public string? Town { get; set; }
    public string? CountryCode { get; set; }
}

public sealed class Bill
{
    public string? Account { get; set; }
    public Address? Creditor { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; } = "CHF";
    public Address? Debtor { get; set; }
    public string? Reference { get; set; }
    public string? UnstructuredMessage { get; set; }
    public BillFormat Format { get; set; } = new();
}

public sealed class QRBillValidationException(string message) : Exception(message);
