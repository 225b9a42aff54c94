/*
 * A payment recorded against one invoice through InvoiceId, with date, amount, method and source,
 * and an optional cancellation that keeps the record.
 */
namespace VelteLio.Domain;

public sealed class Payment
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    public DateOnly PaymentDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "CHF";
    public string Source { get; set; } = "manual";
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Art der Zahlung (Bank/Visa/Mastercard/TWINT/Bar) — eine erfasste Zahlung
    /// ist absichtlich kein reiner Betrag.
    /// </summary>
    public FinancialPaymentMethod PaymentMethod { get; set; }

    public bool IsCancelled { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancelReason { get; set; }

    /// <summary>
    /// Compares Source ignoring case, so "Manual" matches too; new payments default to "manual".
    /// </summary>
    public bool IsManual => string.Equals(Source, "manual", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A cancelled payment stays stored, but this returns false for it.
    /// </summary>
    public bool CountsForInvoice => !IsCancelled;
}
