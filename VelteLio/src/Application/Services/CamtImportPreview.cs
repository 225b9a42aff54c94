/*
 * Holds the result of analysing a CAMT bank file before anything is booked. It carries file-level
 * identifiers and a duplicate-file flag, plus one entry per transaction with its matched invoice,
 * the amounts to book and a decided status. The summary counts are recomputed from Entries on
 * every read.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public sealed class CamtImportPreview
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FileHash { get; set; } = string.Empty;
    public bool IsDuplicateFile { get; set; }
    public string? MessageId { get; set; }
    public string? NotificationId { get; set; }
    public string? AccountIban { get; set; }
    public List<CamtImportEntryPreview> Entries { get; } = [];

    /// <summary>
    /// Each summary enumerates Entries again on every access. DuplicateCount merges two duplicate
    /// statuses and ManualReviewCount merges ManualReview with Unmatched. A booked entry adds to
    /// BookableCount but to none of the status counts shown.
    /// </summary>
    public int BookableCount => Entries.Count(e => e.WillBook);
    public int DuplicateCount => Entries.Count(e => e.Status == BankImportEntryStatus.Duplicate || e.Status == BankImportEntryStatus.PossibleDuplicatePayment);
    public int ManualReviewCount => Entries.Count(e => e.Status == BankImportEntryStatus.ManualReview || e.Status == BankImportEntryStatus.Unmatched);
    public int NotRelevantCount => Entries.Count(e => e.Status == BankImportEntryStatus.NotRelevant);
    /// <summary>
    /// Sums BookedAmount over every entry, whether or not WillBook is true.
    /// </summary>
    public decimal TotalBookedAmount => Entries.Sum(e => e.BookedAmount);
}

public sealed class CamtImportEntryPreview
{
    public DateOnly? BookingDate { get; set; }
    public DateOnly? ValueDate { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Starts as "CHF" until the parsed currency is set.
    /// </summary>
    public string Currency { get; set; } = "CHF";
    public string CreditDebitIndicator { get; set; } = string.Empty;
    public string? BankBookingStatus { get; set; }
    public string? BankReference { get; set; }
    public string UniqueBankTransactionKey { get; set; } = string.Empty;
    public string? EndToEndId { get; set; }
    public string? TransactionId { get; set; }
    public string? DebtorName { get; set; }
    public string? RemittanceReference { get; set; }
    public string? RemittanceText { get; set; }

    public int? MatchedInvoiceId { get; set; }
    public string? MatchedInvoiceNo { get; set; }
    public string? MatchedCustomerName { get; set; }
    public decimal InvoiceOpenAmount { get; set; }
    public decimal BookedAmount { get; set; }
    public decimal UnallocatedAmount { get; set; }

    public BankImportEntryStatus Status { get; set; }
    public string StatusReason { get; set; } = string.Empty;
    public string? RawXmlFragment { get; set; }

    /// <summary>
    /// Requires a matched invoice, a positive booked amount and one of three booking statuses.
    /// Overpayment with invoice 42 and BookedAmount 100 gives true. Booked with BookedAmount 0, or
    /// PartiallyBooked with no invoice, gives false.
    /// </summary>
    public bool WillBook => MatchedInvoiceId.HasValue && BookedAmount > 0 &&
        (Status == BankImportEntryStatus.Booked ||
         Status == BankImportEntryStatus.PartiallyBooked ||
         Status == BankImportEntryStatus.Overpayment);
}
