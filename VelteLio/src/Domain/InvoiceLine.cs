/*
 * One invoice line, ordered by Position. Quantity, unit price, discount and VAT rate are inputs.
 * LineNet, LineVat and LineGross are stored results that this class never computes.
 */
namespace VelteLio.Domain;

public sealed class InvoiceLine
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    public int? ProductId { get; set; }
    public int Position { get; set; }
    public DocumentLineType LineType { get; set; } = DocumentLineType.Standard;
    public string ItemNo { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; } = 1;
    public string Unit { get; set; } = "Stk";

    /// <summary>Einzelpreis ohne MWST.</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>Rabatt im PDF/der Ansicht: Prozent oder fester Betrag.</summary>
    public DiscountType DiscountMode { get; set; } = DiscountType.Percent;
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }

    /// <summary>
    /// Reads and writes whichever field DiscountMode selects. For example, in Amount mode setting 5
    /// changes only DiscountAmount. After a mode switch the other field keeps its old value.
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
    /// <summary>
    /// New lines default to an 8.1 percent VAT rate.
    /// </summary>
    public decimal VatRate { get; set; } = 8.1m;
    public decimal LineNet { get; set; }
    public decimal LineVat { get; set; }
    public decimal LineGross { get; set; }
}
