/*
 * Catalogue article with a SKU, German name and description, unit, net unit price, VAT rate and
 * discount settings in the same shape as those on InvoiceLine.
 */
namespace VelteLio.Domain;

public sealed class Product
{
    public int Id { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string NameDe { get; set; } = string.Empty;
    public string DescriptionDe { get; set; } = string.Empty;
    public string Unit { get; set; } = "Stk";

    /// <summary>Artikelpreis ohne MWST in der Artikelwährung.</summary>
    public decimal UnitPrice { get; set; }

    public decimal VatRate { get; set; } = 8.1m;

    /// <summary>Artikelrabatt als Prozent oder fester Betrag.</summary>
    public DiscountType DiscountMode { get; set; } = DiscountType.Percent;
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }

    /// <summary>
    /// Routes to DiscountAmount or DiscountPercent according to DiscountMode. The unselected field
    /// keeps its value when the mode changes.
    /// </summary>
    public decimal DiscountValue
    {
        get => DiscountMode == DiscountType.Amount ? DiscountAmount : DiscountPercent;
        set
        {
            if (DiscountMode == DiscountType.Amount)
                DiscountAmount = value;
            else
                DiscountPercent = value;
        }
    }

    /// <summary>Ab dieser Anzahl wird der Artikelrabatt gewährt.</summary>
    public decimal DiscountFromQuantity { get; set; }

    /// <summary>
    /// A separate flag; nothing in this class ties it to DiscountMode.
    /// </summary>
    public bool IsPercentBased { get; set; }

    /// <summary>
    /// New products start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
