/*
 * Data shapes for importing a bank statement file. A batch record carries the file's name, hash
 * and per-outcome entry counters. Each transaction read from the file becomes one entry record,
 * linked back to its batch through BatchId. An entry holds its invoice match and how much of its
 * amount was booked or left unallocated.
 */
namespace VelteLio.Domain;

public sealed class BankImportBatch
{
    public int Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FileHash { get; set; } = string.Empty;
    /// <summary>
    /// Set from local time via DateTime.Now when the object is constructed, not taken from the
    /// file's contents.
    /// </summary>
    public DateTime ImportedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Free-text status, unlike the enum status on each entry; a new batch starts as "Imported".
    /// </summary>
    public string Status { get; set; } = "Imported";
    public string? MessageId { get; set; }
    public string? NotificationId { get; set; }
    public string? AccountIban { get; set; }
    public int TotalEntries { get; set; }
    public int BookedEntries { get; set; }
    public int PartialEntries { get; set; }
    public int OverpaymentEntries { get; set; }
    public int DuplicateEntries { get; set; }
    public int UnmatchedEntries { get; set; }
    public int ManualReviewEntries { get; set; }
    public int NotRelevantEntries { get; set; }
}

public sealed class BankImportEntry
{
    public int Id { get; set; }
    public int BatchId { get; set; }
    public string UniqueBankTransactionKey { get; set; } = string.Empty;
    public DateOnly? BookingDate { get; set; }
    public DateOnly? ValueDate { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "CHF";
    public string CreditDebitIndicator { get; set; } = string.Empty;
    public string? BankReference { get; set; }
    public string? EndToEndId { get; set; }
    public string? TransactionId { get; set; }
    public string? DebtorName { get; set; }
    public string? RemittanceReference { get; set; }
    public string? RemittanceText { get; set; }
    public int? MatchedInvoiceId { get; set; }
    public string? MatchedInvoiceNo { get; set; }
    /// <summary>
    /// A new entry starts as Unmatched and keeps that state until other code assigns a different
    /// result.
    /// </summary>
    public BankImportEntryStatus Status { get; set; } = BankImportEntryStatus.Unmatched;
    public int? BookedPaymentId { get; set; }
    public decimal BookedAmount { get; set; }
    public decimal UnallocatedAmount { get; set; }
    public string? StatusReason { get; set; }
    public string? RawXmlFragment { get; set; }
}
