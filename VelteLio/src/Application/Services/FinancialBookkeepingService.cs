using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services;

/// <summary>
/// Rules for income, expense and private entries and the year-end closing, on top of the
/// financial repository. VAT fields exist only for VAT-liable companies and for income or expense.
/// </summary>
public sealed class FinancialBookkeepingService
{
    private readonly ICompanyProfileRepository _company;
    private readonly IFinancialRepository _repository;

    public FinancialBookkeepingService(ICompanyProfileRepository company, IFinancialRepository repository)
    {
        _company = company;
        _repository = repository;
    }

    /// <summary>
    /// The default category follows the entry type; types other than Expense and OtherIncome get
    /// None. The currency is read from the company profile when the entry is created.
    /// </summary>
    public FinancialEntry CreateNew(FinancialEntryType type) => new()
    {
        EntryType = type,
        Currency = _company.Get().DefaultCurrency,
        Category = type switch
        {
            FinancialEntryType.Expense => FinancialCategory.OtherExpense,
            FinancialEntryType.OtherIncome => FinancialCategory.OtherIncome,
            _ => FinancialCategory.None
        }
    };

    public decimal DefaultVatRateForNewEntries()
    {
        var company = _company.Get();
        // A company that is not VAT-liable always starts new entries at a zero rate.
        return company.IsVatLiable ? company.DefaultVatRate : 0m;
    }

    public bool VatFieldsShouldBeShown(FinancialEntry entry)
        => _company.Get().IsVatLiable && entry.EntryType is FinancialEntryType.OtherIncome or FinancialEntryType.Expense;

    public FinancialEntryVat CalculateVatFromGross(decimal grossAmount, decimal vatRate)
        => FinancialVatCalculation.CalculateFromGross(grossAmount, vatRate);

    /// <summary>
    /// Throws InvalidOperationException with the text the user sees. Drops a VAT breakdown that
    /// the entry may not carry.
    /// </summary>
    public void ValidateForSave(FinancialEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The checks run in order and the first failure throws. The VAT breakdown is cleared only
        // after every check has passed.
        if (entry.Amount <= 0)
            throw new InvalidOperationException(AppText.T("ErrorFinancialAmountPositive"));
        if (string.IsNullOrWhiteSpace(entry.Counterparty))
            throw new InvalidOperationException(AppText.T("ErrorFinancialCounterpartyRequired"));
        if (string.IsNullOrWhiteSpace(entry.Description))
            throw new InvalidOperationException(AppText.T("ErrorFinancialDescriptionRequired"));
        // The closed-year check uses the year of EntryDate.
        if (_repository.IsYearClosed(entry.EntryDate.Year))
            throw new InvalidOperationException(AppText.Format("ErrorFinancialYearClosed", entry.EntryDate.Year));
        if (!VatFieldsShouldBeShown(entry))
            entry.VatBreakdown.Clear();
    }

    public int Save(FinancialEntry entry, IReadOnlyList<FinancialAttachmentContent> attachments)
    {
        ValidateForSave(entry);
        return _repository.SaveEntryWithAttachments(entry, attachments);
    }

    public IReadOnlyList<int> SaveBatch(IReadOnlyList<FinancialEntryFileImport> items)
    {
        // Every entry is validated before any is saved, so one invalid item stops the whole batch
        // before SaveEntryBatch is called.
        foreach (var item in items)
            ValidateForSave(item.Entry);
        return _repository.SaveEntryBatch(items);
    }

    public bool IsYearClosed(int year) => _repository.IsYearClosed(year);

    public FinancialYearClosing GetYearClosing(int year) => _repository.GetYearClosing(year);

    public void SaveYearPositions(FinancialYearClosing closing) => _repository.SaveYearClosing(closing);

    public void CloseYear(int year) => _repository.CloseYear(year);

    public void ReopenYear(int year, string reason) => _repository.ReopenYear(year, reason);

    public IReadOnlyList<OpenReceivableAtDate> GetOpenReceivablesAt(DateOnly date) => _repository.GetOpenReceivablesAt(date);
}
