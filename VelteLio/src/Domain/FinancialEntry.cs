/*
 * Models a manual income or expense booking together with its VAT split and attachments. Two
 * carrier types go with it: one pairs attachment metadata with the file bytes, and one bundles an
 * entry with the path and expected SHA-256 of a file to import alongside it.
 */
namespace VelteLio.Domain;

public sealed class FinancialEntry
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to the local date at construction time.
    /// </summary>
    public DateOnly EntryDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public FinancialEntryType EntryType { get; set; } = FinancialEntryType.Expense;
    public FinancialCategory Category { get; set; }
    public string Counterparty { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public FinancialPaymentMethod PaymentMethod { get; set; } = FinancialPaymentMethod.Bank;
    public string Currency { get; set; } = "CHF";
    public string? Notes { get; set; }
    /// <summary>
    /// Cancellation is a flag plus time and reason, so a cancelled entry remains a stored record.
    /// </summary>
    public bool IsCancelled { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? UpdatedAt { get; set; }

    public List<FinancialEntryVat> VatBreakdown { get; set; } = new();
    public List<FinancialAttachmentInfo> Attachments { get; set; } = new();
}

public sealed class FinancialAttachmentContent
{
    public FinancialAttachmentInfo Info { get; set; } = new();
    /// <summary>
    /// Defaults to an empty array rather than null, so readers can take the length without a null
    /// check.
    /// </summary>
    public byte[] Content { get; set; } = [];
}

/// <summary>
/// Gemeinsamer Importauftrag für eine buchhaltungsrelevante Zahlung: der
/// Eingang bzw. die Ausgabe und eine optionale Originaldatei werden vom
/// Datenzugriff innerhalb derselben Transaktion verarbeitet.
/// </summary>
public sealed class FinancialEntryFileImport
{
    public FinancialEntry Entry { get; set; } = new();
    public string AttachmentPath { get; set; } = string.Empty;
    public string ExpectedSha256 { get; set; } = string.Empty;
}
