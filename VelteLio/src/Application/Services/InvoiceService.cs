/*
 * Builds, saves and renumbers invoices, and gives each one a payment reference and account IBAN.
 * CreateDraft and PrepareForSave both call AssignPaymentIdentity, which picks a QR or ISO 11649
 * reference from the customer's country and the company's IBANs. Save checks the edit against the
 * stored copy, validates the lines, then prepares and stores it; SaveForQuoteBilling runs only the
 * preparation before handing off to the repository. Every path rereads the company profile from
 * its repository instead of caching it. ChangeInvoiceNumber rebuilds the payment reference for the
 * new number.
 */
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;
using System.Linq;

namespace VelteLio.Application.Services;

public sealed class InvoiceService
{
    private readonly ICompanyProfileRepository _companyRepo;
    private readonly ICustomerRepository _customers;
    private readonly IProductRepository _products;
    private readonly IInvoiceRepository _invoices;
    private readonly PaymentReferenceService _references;
    private readonly InvoiceCalculator _calculator;

    public InvoiceService(ICompanyProfileRepository companyRepo, ICustomerRepository customers,
        IProductRepository products, IInvoiceRepository invoices, PaymentReferenceService references,
        InvoiceCalculator calculator)
    {
        _companyRepo = companyRepo;
        _customers = customers;
        _products = products;
        _invoices = invoices;
        _references = references;
        _calculator = calculator;
    }

    /// <summary>
    /// Returns an unsaved draft for today. The company profile is validated before anything else,
    /// so a bad profile fails before a number is drawn. With PaymentTermsDays 30 the due date is 30
    /// days after today. A blank DefaultCurrency falls back to "CHF". The number comes from the
    /// invoice date's year and also drives the payment reference.
    /// </summary>
    public Invoice CreateDraft(int customerId)
    {
        var company = _companyRepo.Get();
        SwissQrBillInputValidator.ValidateCompanyProfile(company);
        var customer = _customers.GetById(customerId) ?? throw new InvalidOperationException(AppText.T("ErrorCustomerNotFound"));
        var invoiceDate = DateOnly.FromDateTime(DateTime.Today);
        var invoiceNo = _invoices.NextInvoiceNo(invoiceDate.Year);
        var invoice = new Invoice
        {
            InvoiceNo = invoiceNo,
            CustomerId = customer.Id,
            Customer = customer,
            InvoiceDate = invoiceDate,
            DueDate = invoiceDate.AddDays(company.PaymentTermsDays),
            Status = InvoiceStatus.Open,
            Language = customer.Language,
            Currency = string.IsNullOrWhiteSpace(company.DefaultCurrency) ? "CHF" : company.DefaultCurrency,
            VatApplied = company.IsVatLiable,
            Title = null,
            Notes = null
        };
        AssignPaymentIdentity(company, customer, invoice, invoiceNo);
        return invoice;
    }

    /// <summary>
    /// Copies product data into a new line in the given language. A discount needs a positive
    /// DiscountValue and either no threshold (DiscountFromQuantity &lt;= 0) or a large enough
    /// quantity. With a threshold of 5, quantity 3 gets no discount and quantity 5 does. Only the
    /// field matching DiscountMode is copied; the other is set to 0. The VAT rate is the product's
    /// rate when the caller's flag is true, or when no flag is given and the company is VAT liable;
    /// otherwise it is 0.
    /// </summary>
    public InvoiceLine CreateLineFromProduct(Product product, CustomerLanguage language, decimal quantity, bool? vatApplied = null)
    {
        var company = _companyRepo.Get();
        var discountApplies = product.DiscountValue > 0 && (product.DiscountFromQuantity <= 0 || quantity >= product.DiscountFromQuantity);
        return new InvoiceLine
        {
            ProductId = product.Id,
            ItemNo = product.Sku,
            Text = _products.GetLocalizedName(product, language),
            Description = _products.GetLocalizedDescription(product, language),
            Quantity = quantity,
            Unit = product.Unit,
            UnitPrice = product.UnitPrice,
            DiscountMode = product.DiscountMode,
            DiscountPercent = discountApplies && product.DiscountMode == DiscountType.Percent ? product.DiscountPercent : 0m,
            DiscountAmount = discountApplies && product.DiscountMode == DiscountType.Amount ? product.DiscountAmount : 0m,
            VatRate = (vatApplied ?? company.IsVatLiable) ? product.VatRate : 0m
        };
    }

    /// <summary>
    /// Clamps a negative company default rate to 0.
    /// </summary>
    public decimal DefaultVatRateForNewLine(bool vatApplied)
        => vatApplied ? Math.Max(0m, _companyRepo.Get().DefaultVatRate) : 0m;

    public IReadOnlyList<Invoice> GetInvoicesForQuote(int quoteId)
        => _invoices.GetBySourceQuote(quoteId);

    public Invoice? GetById(int invoiceId)
        => _invoices.GetById(invoiceId);

    /// <summary>
    /// Order matters: the stored copy is loaded first so the guards compare the incoming edit with
    /// what is on disk. PrepareForSave runs last, after the checks, because it changes the invoice
    /// (number, reference, totals).
    /// </summary>
    public int Save(Invoice invoice)
    {
        var persisted = _invoices.GetById(invoice.Id);
        InvoiceIntegrityGuard.EnsureCanSave(persisted, invoice);
        EnsureQuoteBillingIntact(persisted, invoice);
        DocumentLineValidator.Validate(invoice);
        PrepareForSave(invoice);
        return _invoices.Save(invoice);
    }

    /// <summary>
    /// Skips the checks for new invoices and for plain Standard invoices with no source quote. For
    /// every other stored invoice, the type, installment number and source quote must stay
    /// unchanged. Akonto content is frozen once the quote has an active final invoice. A Final
    /// invoice may not change its ABZUG lines.
    /// </summary>
    private void EnsureQuoteBillingIntact(Invoice? persisted, Invoice candidate)
    {
        if (persisted is null || (persisted.SourceQuoteId is null && persisted.InvoiceType == InvoiceType.Standard)) return;
        if (candidate.InvoiceType != persisted.InvoiceType || candidate.InstallmentNo != persisted.InstallmentNo
            || candidate.SourceQuoteId != persisted.SourceQuoteId)
            throw new InvalidOperationException(AppText.T("ErrorQuoteInvoiceBillingFieldsImmutable"));
        if (persisted.InvoiceType == InvoiceType.Akonto && persisted.SourceQuoteId is int sourceQuoteId)
        {
            var finalInvoiceNo = _invoices.FindActiveFinalInvoiceNo(sourceQuoteId);
            if (finalInvoiceNo is not null && !InvoiceIntegrityGuard.HasSameFinancialContent(persisted, candidate))
                throw new InvalidOperationException(AppText.Format("ErrorAkontoContentFrozenByFinalInvoice", finalInvoiceNo));
        }
        if (persisted.InvoiceType == InvoiceType.Final && !string.Equals(DeductionSignature(persisted), DeductionSignature(candidate), StringComparison.Ordinal))
            throw new InvalidOperationException(AppText.T("ErrorFinalInvoiceDeductionsImmutable"));
    }

    /// <summary>
    /// Flattens the ABZUG lines into one invariant-culture string, so stored and edited deductions
    /// can be compared by plain ordinal equality. For example, text "X", quantity 1, price -500,
    /// rate 8.1 gives "X|1|-500.00|8.1". Line order is part of the signature, so reordering the
    /// lines counts as a change.
    /// </summary>
    private static string DeductionSignature(Invoice invoice) => string.Join(";", invoice.Lines
        .Where(line => string.Equals(line.ItemNo, "ABZUG", StringComparison.Ordinal))
        .Select(line => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{line.Text}|{line.Quantity:0.####}|{line.UnitPrice:0.00}|{line.VatRate:0.##}")));

    /// <summary>
    /// Runs no integrity or line validation here. It only prepares the invoice and passes the quote
    /// id, target quote status and expected active invoice ids on to the repository.
    /// </summary>
    public int SaveForQuoteBilling(Invoice invoice, int quoteId, QuoteStatus targetQuoteStatus, IReadOnlyCollection<int> expectedActiveInvoiceIds)
    {
        PrepareForSave(invoice);
        return _invoices.SaveWithQuoteBilling(invoice, quoteId, targetQuoteStatus, expectedActiveInvoiceIds);
    }

    /// <summary>
    /// Reloads the customer when it is missing or belongs to another id. The language follows the
    /// customer, but the invoice's own language is kept if no customer is found.
    /// </summary>
    private void PrepareForSave(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        if (invoice.Customer is null || invoice.Customer.Id != invoice.CustomerId)
            invoice.Customer = _customers.GetById(invoice.CustomerId);
        invoice.Language = invoice.Customer?.Language ?? invoice.Language;
        var company = _companyRepo.Get();
        // Only new invoices (Id 0) get a number and payment identity here. A blank number, a
        // malformed one such as "1234-567", or one already in use is replaced with the next number
        // for the invoice year. The reference is assigned after that, so it always matches the
        // final number.
        if (invoice.Id == 0)
        {
            var year = invoice.InvoiceDate.Year;
            if (string.IsNullOrWhiteSpace(invoice.InvoiceNo) || !InvoiceNumberRegex.IsMatch(invoice.InvoiceNo)
                || _invoices.InvoiceNoExists(invoice.InvoiceNo))
                invoice.InvoiceNo = _invoices.NextInvoiceNo(year);
            AssignPaymentIdentity(company, invoice.Customer, invoice, invoice.InvoiceNo);
        }
        // Totals are recalculated before the Akonto check, so the rate check sees the recalculated
        // lines. An Akonto invoice with more than one effective VAT rate is rejected.
        _calculator.Recalculate(invoice, invoice.VatApplied);
        if (invoice.InvoiceType == InvoiceType.Akonto && DocumentVatRatePolicy.GetEffectiveRates(invoice).Count > 1)
            throw new InvalidOperationException(AppText.T("ErrorAkontoMixedVatRates"));
    }

    /// <summary>
    /// A number can change only on a stored Draft or Open invoice. It must have no PDF and no sent
    /// time, and no payment may count toward it. PaidAmount must not be above zero.
    /// </summary>
    public bool CanChangeInvoiceNumber(Invoice invoice)
        => invoice.Id > 0
           && invoice.Status is InvoiceStatus.Draft or InvoiceStatus.Open
           && !invoice.PdfCreatedAt.HasValue
           && !invoice.SentAt.HasValue
           && invoice.Payments.All(p => !p.CountsForInvoice)
           && invoice.PaidAmount <= 0m;

    /// <summary>
    /// Input is trimmed and checked before the invoice is loaded. The new number must match the
    /// pattern and the reason must be at least three characters after trimming. Giving the same
    /// number returns the loaded invoice with no log entry and no write. The duplicate check leaves
    /// out this invoice's own id. The result is reread from the repository so the caller gets the
    /// stored state.
    /// </summary>
    public Invoice ChangeInvoiceNumber(int invoiceId, string newInvoiceNo, string reason)
    {
        newInvoiceNo = (newInvoiceNo ?? string.Empty).Trim();
        reason = (reason ?? string.Empty).Trim();
        if (!InvoiceNumberRegex.IsMatch(newInvoiceNo))
            throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberFormat"));
        if (reason.Length < 3)
            throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberReasonRequired"));

        var current = _invoices.GetById(invoiceId)
            ?? throw new InvalidOperationException(AppText.T("ErrorInvoiceNotFound"));
        if (string.Equals(current.InvoiceNo, newInvoiceNo, StringComparison.Ordinal)) return current;
        if (_invoices.InvoiceNoExists(newInvoiceNo, invoiceId))
            throw new InvalidOperationException(AppText.T("ErrorInvoiceNumberAlreadyExists"));

        AppLog.Warning($"Invoice number correction requested. InvoiceId={invoiceId}, OldInvoiceNo={current.InvoiceNo}, NewInvoiceNo={newInvoiceNo}");
        var company = _companyRepo.Get();
        var identity = CreatePaymentIdentityForRenumbering(company, current, newInvoiceNo);
        _invoices.ChangeInvoiceNumber(
            invoiceId,
            newInvoiceNo,
            identity.Reference,
            identity.ReferenceType,
            identity.AccountIbanSnapshot,
            reason);
        AppLog.Warning($"Invoice number corrected. InvoiceId={invoiceId}, OldInvoiceNo={current.InvoiceNo}, NewInvoiceNo={newInvoiceNo}");
        return _invoices.GetById(invoiceId)
            ?? throw new InvalidOperationException(AppText.T("ErrorInvoiceNotFound"));
    }

    /// <summary>
    /// A QR reference is used only when the customer's country is CH or LI and the company's QrIban
    /// is a QR-IBAN. Otherwise the ISO 11649 path uses the normal Iban, and fails if that field
    /// holds a QR-IBAN. A null customer has no country, so it always takes the ISO path.
    /// </summary>
    private void AssignPaymentIdentity(CompanyProfile company, Customer? customer, Invoice invoice, string invoiceNo)
    {
        var useQrReference = IsSwissQrPaymentCountry(customer?.CountryCode)
            && SwissQrBillInputValidator.IsQrIban(company.QrIban);
        if (!useQrReference && SwissQrBillInputValidator.IsQrIban(company.Iban))
            throw new InvalidOperationException(AppText.T("ErrorQrIbanInNormalIbanField"));
        invoice.PaymentReferenceType = useQrReference
            ? InvoicePaymentReferenceType.QrReference
            : InvoicePaymentReferenceType.Iso11649;
        invoice.PaymentAccountIbanSnapshot = SwissQrBillInputValidator.NormalizeIban(
            useQrReference ? company.QrIban : company.Iban);
        invoice.PaymentReference = useQrReference
            ? _references.CreateQrReference(invoice.CustomerId, invoiceNo)
            : _references.CreateIso11649Reference(invoiceNo);
    }

    /// <summary>
    /// Trims and upper-cases the code, so " li" matches and null becomes empty.
    /// </summary>
    private static bool IsSwissQrPaymentCountry(string? countryCode)
    {
        var country = (countryCode ?? string.Empty).Trim().ToUpperInvariant();
        return country is "CH" or "LI";
    }

    /// <summary>
    /// Keeps the invoice's existing reference kind. When the stored kind is None, the kind is read
    /// from the reference string. The stored IBAN snapshot is passed through
    /// RepairIso11649Snapshot; if the result is blank, the company's matching IBAN is used. A QR
    /// result is kept only if its IBAN is a QR-IBAN. An ISO result is returned without that check.
    /// </summary>
    private PaymentIdentity CreatePaymentIdentityForRenumbering(
        CompanyProfile company,
        Invoice invoice,
        string invoiceNo)
    {
        var classifiedReferenceType = invoice.PaymentReferenceType == InvoicePaymentReferenceType.None
            ? SwissQrBillInputValidator.ClassifyPaymentReference(invoice.PaymentReference)
            : invoice.PaymentReferenceType;
        var repairedAccountIban = SwissQrBillInputValidator.RepairIso11649Snapshot(
            company,
            classifiedReferenceType,
            SwissQrBillInputValidator.NormalizeIban(invoice.PaymentAccountIbanSnapshot));

        if (classifiedReferenceType == InvoicePaymentReferenceType.QrReference)
        {
            var accountIban = string.IsNullOrWhiteSpace(repairedAccountIban)
                ? SwissQrBillInputValidator.NormalizeIban(company.QrIban)
                : repairedAccountIban;
            if (SwissQrBillInputValidator.IsQrIban(accountIban))
                return new PaymentIdentity(
                    _references.CreateQrReference(invoice.CustomerId, invoiceNo),
                    InvoicePaymentReferenceType.QrReference,
                    accountIban);
        }
        else if (classifiedReferenceType == InvoicePaymentReferenceType.Iso11649)
        {
            var accountIban = string.IsNullOrWhiteSpace(repairedAccountIban)
                ? SwissQrBillInputValidator.NormalizeIban(company.Iban)
                : repairedAccountIban;
            return new PaymentIdentity(
                _references.CreateIso11649Reference(invoiceNo),
                InvoicePaymentReferenceType.Iso11649,
                accountIban);
        }

        // This is the fallback for an unclassified reference, or a QR snapshot that is no longer a
        // QR-IBAN. A throwaway invoice carrying only the customer id runs through the normal
        // assignment rules, so the real invoice is not changed before the repository write.
        var shadow = new Invoice { CustomerId = invoice.CustomerId };
        AssignPaymentIdentity(company, invoice.Customer, shadow, invoiceNo);
        return new PaymentIdentity(shadow.PaymentReference, shadow.PaymentReferenceType, shadow.PaymentAccountIbanSnapshot ?? string.Empty);
    }

    /// <summary>
    /// Carries the reference, its kind and the IBAN snapshot together to the repository's
    /// renumbering call.
    /// </summary>
    private sealed record PaymentIdentity(
        string Reference,
        InvoicePaymentReferenceType ReferenceType,
        string AccountIbanSnapshot);

    /// <summary>
    /// Four digits, a hyphen, then four to six digits; "1234-56789" matches and "1234-567" does
    /// not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex InvoiceNumberRegex = new(
        @"^\d{4}-\d{4,6}$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
