namespace VelteLio.Domain;

public sealed class Invoice
{
    public int Id { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }

    public DateOnly InvoiceDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly DueDate { get; set; } = DateOnly.FromDateTime(DateTime.Today.AddDays(30));
    public string Currency { get; set; } = "CHF";
    public InvoiceStatus Status { get; set; } = InvoiceStatus.Draft;

    /// <summary>Sprachsnapshot: spätere Änderungen am Kunden ändern hier nichts.</summary>
    public CustomerLanguage Language { get; set; } = CustomerLanguage.DE;

    /// <summary>Art der Zahlungsreferenz: 0 QR, 1 SCOR, 2 ohne.</summary>
    public InvoicePaymentReferenceType PaymentReferenceType { get; set; } = InvoicePaymentReferenceType.QrReference;

    /// <summary>Gesetzter IBAN-Snapshot; leer heisst: aktuelles Hauptkonto verwenden.</summary>
    public string? PaymentAccountIbanSnapshot { get; set; }

    /// <summary>Regular oder Storno — siehe InvoiceType.</summary>
    public InvoiceType InvoiceType { get; set; } = InvoiceType.Standard;

    /// <summary>Bei einer Teilrechnung: Nummer der Tranche. Sonst null.</summary>
    public int? InstallmentNo { get; set; }

    /// <summary>
    /// Bei einer Tranche-/Schlussrechnung: Id der verwandten
    /// Kostenvoranschlag-Rechnung, deren Kopfdaten als Snapshot geerbt wurden.
    /// Bei regulären Rechnungen ist das Feld null.
    /// </summary>
    public int? SourceQuoteId { get; set; }

    /// <summary>
    /// Number of the source quote at the time of creation, stored as a snapshot.
    /// Empty when the source quote is missing.
    /// </summary>
    public string? SourceQuoteNo { get; set; }

    public string? Title { get; set; }
    public string? Notes { get; set; }
    public string PaymentReference { get; set; } = string.Empty;

    public DateTime? SentAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? PdfCreatedAt { get; set; }

    /// <summary>Pauschale Mahngebühr in der Rechnungswährung, standardmässig 0.</summary>
    public decimal ReminderFee { get; set; }

    public DiscountType OverallDiscountMode { get; set; } = DiscountType.Percent;
    /// <summary>Vor 1.0.4 einziger Gesamtrabatt-Wert in Prozent (0..100).</summary>
    public decimal OverallDiscountPercent { get; set; }
    /// <summary>Gesamtrabatt als fester Betrag in der Rechnungswährung.</summary>
    public decimal OverallDiscountAmount { get; set; }
    /// <summary>
    /// Same mode switch as the line discount: the inactive field keeps its value when the mode
    /// changes.
    /// </summary>
    public decimal OverallDiscountValue
    {
        get => OverallDiscountMode == DiscountType.Amount ? OverallDiscountAmount : OverallDiscountPercent;
        set
        {
            if (OverallDiscountMode == DiscountType.Amount)
                OverallDiscountAmount = value;
            else
                OverallDiscountPercent = value;
        }
    }
    /// <summary>Tatsächlich auf die Positionen verteilter Gesamtrabatt.</summary>
    public decimal OverallDiscountApplied { get; set; }

    /// <summary>
    /// Counts only standard lines, so document-discount lines never lower this subtotal.
    /// </summary>
    public decimal LinesSubtotalNet
        => Lines.Where(x => x.LineType == DocumentLineType.Standard).Sum(x => x.LineNet);

    /// <summary>
    /// Document-discount lines carry a negative LineNet. It is flipped to a positive amount, and
    /// positive entries count as zero. Example: lines of -20 and +5 give 20.
    /// </summary>
    public decimal DocumentDiscountApplied
        => Lines.Where(x => x.LineType == DocumentLineType.DocumentDiscount)
                .Sum(x => Math.Max(0m, -x.LineNet));

    public bool DunningBlocked { get; set; }
    public string? DunningBlockReason { get; set; }
    public DateOnly? DunningBlockedUntil { get; set; }

    /// <summary>
    /// Stored totals, not recomputed from Lines or Payments in this class.
    /// </summary>
    public decimal SubtotalNet { get; set; }
    public decimal VatAmount { get; set; }
    public decimal TotalGross { get; set; }
    public decimal PaidAmount { get; set; }

    /// <summary>
    /// Restbetrag der Rechnung: TotalGross - PaidAmount (nicht unter Null).
    /// Erfasste Zahlungen reduzieren den Restbetrag automatisch.
    /// </summary>
    public decimal OpenAmount => Math.Max(0, TotalGross - PaidAmount);

    /// <summary>True when PaidAmount exceeds TotalGross (overpayment / Überzahlung).</summary>
    public bool IsOverpaid => PaidAmount > TotalGross && TotalGross > 0;
    public bool VatApplied { get; set; } = true;

    public List<InvoiceLine> Lines { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();

    /// <summary>
    /// For a final invoice or deposit: the tranche invoices that
    /// belong to its source quote. Empty in every other case.
    /// </summary>
    public List<Invoice> RelatedQuoteInvoices { get; set; } = new();
}
