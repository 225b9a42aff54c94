/*
 * Year-level shapes for the cash-basis accounts: a closing record whose Status starts as Open and
 * whose Positions list holds that year's positions, and a summary of income, expense and private
 * totals.
 */
namespace VelteLio.Domain;

/// <summary>
/// Jahresdatensatz der Einnahmen-Ausgaben-Rechnung. Provisorische Werte bleiben
/// editierbar; beim Abschluss werden sie als festgeschriebene Positionen
/// eingefroren.
/// </summary>
public sealed class FinancialYearClosing
{
    public int Year { get; set; }
    public FinancialYearStatus Status { get; set; } = FinancialYearStatus.Open;
    public DateTime? ClosedAt { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? UpdatedAt { get; set; }
    public List<FinancialYearPosition> Positions { get; set; } = [];
}

/// <summary>
/// Einnahmen-Ausgaben-Rechnung ohne Datenbankzugriff.
/// </summary>
public sealed class FinancialYearSummary
{
    public int Year { get; set; }
    public decimal InvoiceIncome { get; set; }
    public decimal OtherIncome { get; set; }
    public decimal Expenses { get; set; }
    public decimal PrivateContributions { get; set; }
    public decimal PrivateWithdrawals { get; set; }
    public decimal PrivatePaidExpenses { get; set; }
    public decimal UnassignedBankReceipts { get; set; }
    public string Currency { get; set; } = "CHF";
    /// <summary>
    /// Only invoice and other income count here; private contributions and unassigned bank receipts
    /// are kept separate.
    /// </summary>
    public decimal TotalIncome => InvoiceIncome + OtherIncome;
    /// <summary>
    /// Example: invoice income 10,000 plus other income 500, minus expenses 3,000, gives 7,500.
    /// Private withdrawals and privately paid expenses do not enter this result.
    /// </summary>
    public decimal CashBasisResult => TotalIncome - Expenses;
}
