namespace VelteLio.Domain;

/// <summary>
/// Aggregierter ReadModel-Datensatz für den erweiterten Schweizer
/// Zahlungsstatus. Wird zur Anzeige im Mahnwesen-UI verwendet und enthält
/// deshalb keine Filterlogik.
/// </summary>
public sealed class DunningStatusRow
{
    /// <summary>
    /// Flat read model with copied values. Changing it does not change the invoice.
    /// </summary>
    public int InvoiceId { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public bool IsDemo { get; set; }

    /// <summary>
    /// Schweizer Zahlungsstatus, bewusst <em>getrennt</em>
    /// von <see cref="DunningLevel"/>.
    /// </summary>
    public InvoiceStatus PaymentStatus { get; set; } = InvoiceStatus.Draft;

    /// <summary>Mahnstufe, getrennt vom Zahlungsstatus.</summary>
    public DunningLevel DunningLevel { get; set; } = DunningLevel.None;

    /// <summary>Projektinterner Mahn-Zähler (Anzahl erzeugter Mahndokumente).</summary>
    public int ProducedDocumentCount { get; set; }

    /// <summary>
    /// All three dates are optional. Null means no reminder, no deadline or no next step so far.
    /// </summary>
    public DateOnly? LastReminderDate { get; set; }
    public DateOnly? LastPaymentDeadline { get; set; }
    public DateOnly? NextActionDate { get; set; }

    /// <summary>Offener Restbetrag.</summary>
    public decimal OpenAmount { get; set; }

    public string Currency { get; set; } = "CHF";
    /// <summary>
    /// Blocks dunning for this row. BlockReason is free text and can be null even when blocked.
    /// </summary>
    public bool IsBlocked { get; set; }
    public string? BlockReason { get; set; }
}
