/*
 * Flat row for a combined cashbook listing. Source together with SourceId identifies the record
 * the row was built from, and InvoiceId is nullable for rows with no invoice.
 */
namespace VelteLio.Domain;

/// <summary>
/// Konsolidierte Kassaansicht: jede Bankzahlung kommt aus <c>Payment</c>, jede
/// manuelle Kassenbuchung aus <c>FinancialEntry</c>.
/// </summary>
public sealed class CashbookRow
{
    public DateOnly Date { get; set; }
    public CashbookSource Source { get; set; }
    public int SourceId { get; set; }
    public int? InvoiceId { get; set; }
    /// <summary>
    /// Uses the financial entry type enum for every row, whatever its Source, so a single column
    /// can show both kinds.
    /// </summary>
    public FinancialEntryType DisplayType { get; set; }
    public FinancialCategory Category { get; set; }
    public FinancialPaymentMethod PaymentMethod { get; set; }
    public string Counterparty { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "CHF";
    public bool HasAttachment { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsDemo { get; set; }
}
