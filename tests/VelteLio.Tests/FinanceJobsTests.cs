/*
 * Tests the bookkeeping flow end to end. Entries are built by Entry, stored through the Financial
 * service and read back through FinancialRepository as single entries, cashbook rows, year
 * summaries and open receivables. The second test closes a past year, checks that both the service
 * and the repository refuse new entries in it, and then reopens it with a reason.
 */
using VelteLio.Domain;

namespace VelteLio.Tests;

public sealed class FinanceJobsTests
{
    /// <summary>
    /// Read once when the class is first used, so every entry date and every year query in a test
    /// agrees on the same day.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Builds an unsaved entry whose one VAT line is derived from the gross amount at the default
    /// rate; for 108.10 at 8.1 % that is net 100.00 and VAT 8.10, as asserted below.
    /// </summary>
    private static FinancialEntry Entry(TestServices s, FinancialEntryType type, decimal amount, DateOnly date)
    {
        var entry = s.Financial.CreateNew(type);
        (entry.EntryDate, entry.Counterparty, entry.Description, entry.Amount) = (date, "Papeterie AG", "Büromaterial", amount);
        entry.VatBreakdown.Add(s.Financial.CalculateVatFromGross(amount, s.Financial.DefaultVatRateForNewEntries()));
        return entry;
    }

    [Fact]
    public void Expense_with_vat_breakdown_and_attachment_is_listed_in_the_cashbook_and_the_year_summary()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        // A net 1000 invoice at 8.1 % is 1081 gross, so paying 500 leaves 581 open and adds one
        // payment row to the cashbook.
        s.Invoices.RecordPayment(s.AddInvoice(s.AddCustomer(), 1000m).Id, 500m, Today, "Teil");
        var receipt = Path.Combine(s.Directory, "beleg.pdf");
        File.WriteAllText(receipt, "%PDF-1.4 Beleg");

        var expenseId = s.Financial.Save(Entry(s, FinancialEntryType.Expense, 108.10m, Today), [s.Attachments.PrepareFile(receipt)]);
        // The Entry helper also gives the withdrawal a VAT line, but the empty breakdown asserted
        // below shows that Save does not keep it for private withdrawals.
        var withdrawalId = s.Financial.Save(Entry(s, FinancialEntryType.PrivateWithdrawal, 300m, Today), []);

        var expense = s.FinancialRepository.GetEntry(expenseId)!;
        var vat = Assert.Single(expense.VatBreakdown);
        Assert.Equal((8.1m, 100.00m, 8.10m), (vat.VatRate, vat.NetAmount, vat.VatAmount));
        Assert.Equal("beleg.pdf", Assert.Single(s.Attachments.GetAttachments(expenseId)).OriginalFileName);
        Assert.Empty(s.FinancialRepository.GetEntry(withdrawalId)!.VatBreakdown);
        var cashbook = s.FinancialRepository.GetCashbook(Today.Year);
        // Three cashbook rows: the invoice payment, the expense and the withdrawal.
        Assert.Equal(3, cashbook.Count);
        Assert.True(cashbook.Single(r => r.Source == CashbookSource.FinancialEntry && r.SourceId == expenseId).HasAttachment);
        var summary = s.FinancialRepository.GetYearSummary(Today.Year);
        Assert.Equal(581m, Assert.Single(s.Financial.GetOpenReceivablesAt(Today)).OpenAmount);
        // The cash result is income minus expenses, 500 − 108.10 = 391.90; the 300 withdrawal is
        // reported separately and does not lower it.
        Assert.Equal((500m, 108.10m, 300m, 391.90m), (summary.InvoiceIncome, summary.Expenses, summary.PrivateWithdrawals, summary.CashBasisResult));

        // A cancelled entry no longer counts, so the year's expenses drop back to 0.
        s.FinancialRepository.CancelEntry(expenseId, "Fehlbuchung");
        Assert.Equal(0m, s.FinancialRepository.GetYearSummary(Today.Year).Expenses);
        // A zero amount is refused on save.
        Assert.Throws<InvalidOperationException>(() => s.Financial.Save(Entry(s, FinancialEntryType.Expense, 0m, Today), []));
    }

    [Fact]
    public void Closing_a_year_blocks_entries_and_reopening_it_with_a_reason_allows_them()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        // The previous year is used, so yearEnd (31 December) lies inside the year that gets
        // closed.
        var year = Today.Year - 1;
        var yearEnd = new DateOnly(year, 12, 31);
        var closing = s.Financial.GetYearClosing(year);
        // The cash position is saved before closing so the end of the test can check that it
        // survives a close and reopen.
        closing.Positions.Add(new FinancialYearPosition { PositionType = FinancialYearPositionType.Cash, Label = "Kasse", Amount = 250m });
        s.Financial.SaveYearPositions(closing);

        s.Financial.CloseYear(year);

        Assert.True(s.Financial.IsYearClosed(year));
        Assert.Throws<InvalidOperationException>(() => s.Financial.Save(Entry(s, FinancialEntryType.Expense, 50m, yearEnd), []));
        // The repository refuses the write on its own as well, so bypassing the service does not
        // get past the closed year.
        Assert.Throws<InvalidOperationException>(() => s.FinancialRepository.SaveEntry(Entry(s, FinancialEntryType.Expense, 50m, yearEnd)));
        // The one-character reason is refused, while the longer reason below is accepted.
        Assert.Throws<InvalidOperationException>(() => s.Financial.ReopenYear(year, "x"));

        s.Financial.ReopenYear(year, "Korrektur Beleg");

        Assert.True(s.Financial.Save(Entry(s, FinancialEntryType.Expense, 50m, yearEnd), []) > 0);
        var reopened = s.Financial.GetYearClosing(year);
        Assert.Equal((FinancialYearStatus.Open, "Kasse"), (reopened.Status, Assert.Single(reopened.Positions).Label));
    }
}
