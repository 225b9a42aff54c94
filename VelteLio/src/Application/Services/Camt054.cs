/*
 * Holds a parsed CAMT.054 notification as plain mutable objects with no validation of their own. A
 * document holds notifications, each notification holds its transactions, and each transaction
 * holds two lists of charges, one for the entry level and one for the transaction level. The
 * document's Transactions property reads through every notification to give one flat sequence.
 */
namespace VelteLio.Application.Services;

/// <summary>
/// In-memory DTOs for a parsed CAMT.054 notification.
/// </summary>
public sealed class Camt054Document
{
    public string? MessageId { get; set; }
    public List<Camt054Notification> Notifications { get; } = [];
    /// <summary>
    /// Each read runs SelectMany and ToList again, building a new list with the transactions in
    /// notification order. Calling it inside a loop repeats that work, and adding to the result
    /// does not change the document. New transactions must be added through a notification's own
    /// Transactions list.
    /// </summary>
    public IReadOnlyList<Camt054Transaction> Transactions
        => Notifications.SelectMany(n => n.Transactions).ToList();
}

public sealed class Camt054Notification
{
    public string? Id { get; set; }
    public string? AccountIban { get; set; }
    public List<Camt054Transaction> Transactions { get; } = [];
}

/// <summary>
/// One transaction in the CAMT.054 notification.
/// </summary>
public sealed class Camt054Transaction
{
    // ----- Batch wrapper -------------------------------------------------

    public string? MessageId { get; set; }
    public string? NotificationId { get; set; }
    public string? AccountIban { get; set; }

    // ----- Identifiers ---------------------------------------------------

    public string? EntryReference { get; set; }
    public int TransactionIndex { get; set; }

    public string? BankReference { get; set; }

    // ----- Dates ---------------------------------------------------------

    public DateOnly? BookingDate { get; set; }
    public DateOnly? ValueDate { get; set; }

    // ----- Amount --------------------------------------------------------

    public decimal Amount { get; set; }
    /// <summary>
    /// This defaults to "CHF" rather than null, so a transaction whose currency is never set reads
    /// as CHF.
    /// </summary>
    public string Currency { get; set; } = "CHF";
    /// <summary>
    /// This defaults to an empty string, so code that reads it should test for empty rather than
    /// for null.
    /// </summary>
    public string CreditDebitIndicator { get; set; } = string.Empty;
    /// <summary>
    /// Amount is a non-nullable decimal that defaults to 0, so without this flag an amount never
    /// set and a real amount of 0 look the same.
    /// </summary>
    public bool HasTransactionAmount { get; set; }
    public bool AmountRequiresReview { get; set; }
    /// <summary>Entry-level amount.</summary>
    public decimal? EntryAmount { get; set; }
    public string? EntryCurrency { get; set; }
    public string? EntryCreditDebitIndicator { get; set; }

    // ----- Status / reversal / return ------------------------------------

    public string? Status { get; set; }
    /// <summary>
    /// The nullable type lets this tell "not stated" (null) apart from false, unlike IsReturn,
    /// which simply defaults to false.
    /// </summary>
    public bool? IsReversal { get; set; }
    public bool IsReturn { get; set; }

    // ----- Bank transaction code -----------------------------------------

    public string? BankTransactionDomain { get; set; }
    public string? BankTransactionFamily { get; set; }
    public string? BankTransactionSubFamily { get; set; }

    public int? BatchTransactionCount { get; set; }
    public decimal? BatchTotalAmount { get; set; }
    public string? BatchCurrency { get; set; }

    // ----- Payment-information-id (batch reference) --------------------

    public string? PaymentInformationId { get; set; }

    // ----- Transaction references ----------------------------------------

    public string? InstructionId { get; set; }
    public string? EndToEndId { get; set; }
    public string? TransactionId { get; set; }

    // ----- Debtor (external payer) ----------------------------------------

    public string? DebtorName { get; set; }
    public string? DebtorIban { get; set; }

    // ----- Remittance information -----------------------------------------

    public string? RemittanceReference { get; set; }
    public string? RemittanceReferenceType { get; set; }
    public string? RemittanceText { get; set; }

    // ----- Charges ---------------------------------------------------------

    public decimal? EntryTotalCharges { get; set; }
    public string? EntryChargeCurrency { get; set; }
    /// <summary>
    /// This is nullable like ChargesIncluded below, so null (not given) stays distinct from true or
    /// false.
    /// </summary>
    public bool? EntryChargesIncluded { get; set; }
    public decimal? TotalCharges { get; set; }
    public string? ChargeCurrency { get; set; }
    public bool? ChargesIncluded { get; set; }
    /// <summary>
    /// Both charge lists are get-only and start empty, so they are never null; charges are added
    /// with Add rather than by assigning a new list.
    /// </summary>
    public List<Camt054Charge> EntryCharges { get; } = [];
    public List<Camt054Charge> Charges { get; } = [];

    // ----- Return reason ---------------------------------------------------

    public string? ReturnReasonCode { get; set; }
    public string? ReturnReasonText { get; set; }

    // ----- Misc context ---------------------------------------------------

    public string? AdditionalEntryInformation { get; set; }

    /// <summary>
    /// Raw XML fragment that produced this transaction.
    /// </summary>
    public string? RawXmlFragment { get; set; }
}

/// <summary>
/// A single charge of a transaction or entry.
/// </summary>
public sealed class Camt054Charge
{
    public string Currency { get; set; } = "CHF";
    public string CreditDebitIndicator { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Null here means the flag was not given, which is different from false.
    /// </summary>
    public bool? Included { get; set; }
}
