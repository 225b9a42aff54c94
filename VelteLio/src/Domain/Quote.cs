namespace VelteLio.Domain;

public sealed class Quote
{
    public int Id { get; set; }
    public string QuoteNo { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public DateOnly QuoteDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly ValidUntil { get; set; } = DateOnly.FromDateTime(DateTime.Today.AddDays(30));
    public QuoteStatus Status { get; set; } = QuoteStatus.Draft;
    public CustomerLanguage Language { get; set; } = CustomerLanguage.DE;
    public string Currency { get; set; } = "CHF";
    public bool VatApplied { get; set; } = true;
    public string? Title { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// The mode selects which of the two fields below is in force, as on Invoice.
    /// </summary>
    public DiscountType OverallDiscountMode { get; set; } = DiscountType.Percent;
    public decimal OverallDiscountPercent { get; set; }
    public decimal OverallDiscountAmount { get; set; }
    public decimal OverallDiscountApplied { get; set; }
    public decimal SubtotalNet { get; set; }
    public decimal VatAmount { get; set; }
    public decimal TotalGross { get; set; }
    /// <summary>
    /// Null until the quote has been turned into an invoice.
    /// </summary>
    public int? ConvertedInvoiceId { get; set; }
    public List<QuoteLine> Lines { get; set; } = new();

    /// <summary>
    /// Only standard lines count, so document-discount lines never lower this subtotal.
    /// </summary>
    public decimal LinesSubtotalNet
        => Lines.Where(x => x.LineType == DocumentLineType.Standard).Sum(x => x.LineNet);

    /// <summary>
    /// Negative LineNet is flipped to a positive amount and positive values count as zero: lines of
    /// -20 and +5 give 20.
    /// </summary>
    public decimal DocumentDiscountApplied
        => Lines.Where(x => x.LineType == DocumentLineType.DocumentDiscount)
                .Sum(x => Math.Max(0m, -x.LineNet));
}

public sealed class QuoteLine
{
    public int Id { get; set; }
    public int QuoteId { get; set; }
    public int? ProductId { get; set; }
    public int Position { get; set; }
    public DocumentLineType LineType { get; set; } = DocumentLineType.Standard;
    public string ItemNo { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; } = 1;
    /// <summary>
    /// Defaults to "Stk" as plain text.
    /// </summary>
    public string Unit { get; set; } = "Stk";
    public decimal UnitPrice { get; set; }
    public DiscountType DiscountMode { get; set; } = DiscountType.Percent;
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal DiscountValue
    {
        // Any mode other than Amount reads the percent field.
        get => DiscountMode == DiscountType.Amount ? DiscountAmount : DiscountPercent;
        set
        {
            // Writes only the field of the current mode; the other field keeps its value.
            if (DiscountMode == DiscountType.Amount)
                DiscountAmount = value;
            else
                DiscountPercent = value;
        }
    }
    /// <summary>
    /// A percentage with a fixed default of 8.1, not read from CompanyProfile.DefaultVatRate.
    /// </summary>
    public decimal VatRate { get; set; } = 8.1m;
    /// <summary>
    /// Stored rather than computed here. Document-discount lines carry it as a negative amount.
    /// </summary>
    public decimal LineNet { get; set; }
    public decimal LineVat { get; set; }
    public decimal LineGross { get; set; }
}

/// <summary>
/// Terms (AGB) appended to quote PDFs, one text per customer language.
/// </summary>
public sealed class QuoteTerms
{
    public int Id { get; set; } = 1;
    public string ContentDe { get; set; } = string.Empty;
    public string ContentFr { get; set; } = string.Empty;
    public string ContentIt { get; set; } = string.Empty;
    public string ContentEn { get; set; } = string.Empty;
    public bool IncludeInQuotePdf { get; set; } = true;
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Any language other than FR, IT or EN falls back to the German text.
    /// </summary>
    public string GetContent(CustomerLanguage language) => language switch
    {
        CustomerLanguage.FR => ContentFr,
        CustomerLanguage.IT => ContentIt,
        CustomerLanguage.EN => ContentEn,
        _ => ContentDe
    };
}
