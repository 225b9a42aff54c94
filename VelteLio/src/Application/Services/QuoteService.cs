/*
 * Creates, saves, clones and bills quotes, turning them into invoices through InvoiceService.
 * There are three billing paths: one standard invoice for the whole quote, Akonto down-payment
 * invoices as single flat-rate lines, and a final invoice that copies the quote lines and
 * subtracts every earlier Akonto. Each path runs EnsureQuoteCanBeBilled, which may save a new
 * quote, then recalculates the quote and loads its invoices that are not cancelled. It then
 * persists through SaveForQuoteBilling, passing the target quote status and those invoice ids.
 * Last, it writes the status and new invoice id back onto the passed quote object.
 */
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelteLio.Application.Services;

public sealed class QuoteService
{
    private readonly ICompanyProfileRepository _companyRepo;
    private readonly ICustomerRepository _customers;
    private readonly IProductRepository _products;
    private readonly IQuoteRepository _quotes;
    private readonly InvoiceService _invoiceService;
    /// <summary>
    /// Created here rather than injected; it gives texts in the quote's language, while error
    /// messages use AppText.T without a language.
    /// </summary>
    private readonly LocalizationService _texts = new();

    public QuoteService(
        ICompanyProfileRepository companyRepo,
        ICustomerRepository customers,
        IProductRepository products,
        IQuoteRepository quotes,
        InvoiceService invoiceService)
    {
        _companyRepo = companyRepo;
        _customers = customers;
        _products = products;
        _quotes = quotes;
        _invoiceService = invoiceService;
    }

    /// <summary>
    /// Throws if the customer does not exist. The quote number is drawn for the current year, and
    /// the validity date is today plus the company's payment terms in days, so 30 days from the
    /// first of a month gives the 31st. The currency falls back to CHF when the company default is
    /// blank, and VAT follows the company's VAT liability.
    /// </summary>
    public Quote CreateDraft(int customerId)
    {
        var company = _companyRepo.Get();
        var customer = _customers.GetById(customerId) ?? throw new InvalidOperationException(AppText.T("ErrorCustomerNotFound"));
        var today = DateOnly.FromDateTime(DateTime.Today);
        return new Quote
        {
            QuoteNo = _quotes.NextQuoteNo(today.Year),
            CustomerId = customer.Id,
            Customer = customer,
            QuoteDate = today,
            ValidUntil = today.AddDays(company.PaymentTermsDays),
            Status = QuoteStatus.Draft,
            Language = customer.Language,
            Currency = string.IsNullOrWhiteSpace(company.DefaultCurrency) ? "CHF" : company.DefaultCurrency,
            VatApplied = company.IsVatLiable
        };
    }

    /// <summary>
    /// Copies the product's price, unit and localized texts into a new line. vatApplied, or the
    /// company liability when it is null, decides whether the product VAT rate is kept or set to 0.
    /// </summary>
    public QuoteLine CreateLineFromProduct(
        Product product,
        CustomerLanguage language,
        decimal quantity,
        bool? vatApplied = null)
    {
        var company = _companyRepo.Get();
        // A discount applies only when the product has one and there is no quantity threshold (0
        // or less), or the threshold is reached. With a threshold of 10, quantity 5 gets no
        // discount and quantity 10 does. Only the field for the active DiscountMode is filled; the
        // other stays 0.
        var discountActive = product.DiscountValue > 0
            && (product.DiscountFromQuantity <= 0 || quantity >= product.DiscountFromQuantity);
        return new QuoteLine
        {
            ProductId = product.Id,
            ItemNo = product.Sku,
            Text = _products.GetLocalizedName(product, language),
            Description = _products.GetLocalizedDescription(product, language),
            Quantity = quantity,
            Unit = product.Unit,
            UnitPrice = product.UnitPrice,
            DiscountMode = product.DiscountMode,
            DiscountPercent = discountActive && product.DiscountMode == DiscountType.Percent
                ? product.DiscountPercent
                : 0,
            DiscountAmount = discountActive && product.DiscountMode == DiscountType.Amount ? product.DiscountAmount : 0,
            VatRate = (vatApplied ?? company.IsVatLiable) ? product.VatRate : 0
        };
    }

    /// <summary>Standard für neue manuelle Positionen.</summary>
    public decimal DefaultVatRateForNewLine(bool vatApplied)
    {
        if (!vatApplied)
        {
            return 0;
        }

        // A negative company default is clamped to 0.
        return Math.Max(0, _companyRepo.Get().DefaultVatRate);
    }

    /// <summary>
    /// The checks run in order: the integrity guard against the stored version, line validation,
    /// and the ban on marking a quote Converted without an invoice id. Only then are the customer
    /// and language filled in, and totals are recalculated before the repository stores the quote.
    /// </summary>
    public int Save(Quote quote)
    {
        QuoteIntegrityGuard.EnsureCanSave(_quotes.GetById(quote.Id), quote);
        DocumentLineValidator.Validate(quote);
        if (quote.Status == QuoteStatus.Converted && quote.ConvertedInvoiceId is null)
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteCannotSetConvertedManually"));
        }

        // Only stored quotes (Id above 0) are checked for a locked status, so a new quote never
        // hits the read-only error.
        var existing = quote.Id > 0 ? _quotes.GetById(quote.Id) : null;
        if (existing is not null && IsLockedForDirectEditing(existing.Status))
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteBillingReadOnly"));
        }

        quote.Customer ??= _customers.GetById(quote.CustomerId);
        // A loaded customer's language always overrides the quote's own language. The quote keeps
        // its language only when no customer is found.
        quote.Language = quote.Customer?.Language ?? quote.Language;
        Recalculate(quote, quote.VatApplied);
        return _quotes.Save(quote);
    }

    public Invoice ConvertToInvoice(Quote quote)
        => CreateStandardInvoice(quote);

    /// <summary>
    /// Refuses when any invoice that is not cancelled exists, Akonto invoices included. A quote
    /// whose invoices were all cancelled can be billed again.
    /// </summary>
    public Invoice CreateStandardInvoice(Quote quote)
    {
        EnsureQuoteCanBeBilled(quote);
        Recalculate(quote, quote.VatApplied);
        var existing = _invoiceService.GetInvoicesForQuote(quote.Id).Where(i => i.Status != InvoiceStatus.Cancelled).ToList();
        if (existing.Count > 0)
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteAlreadyHasInvoices"));
        }

        var invoice = CreateInvoiceShell(quote, InvoiceType.Standard);
        invoice.Lines = CopyQuoteLines(quote);
        var invoiceId = _invoiceService.SaveForQuoteBilling(
            invoice,
            quote.Id,
            QuoteStatus.FullyBilled,
            existing.Select(i => i.Id).ToArray());

        quote.Status = QuoteStatus.FullyBilled;
        quote.ConvertedInvoiceId = invoiceId;
        return invoice;
    }

    /// <summary>
    /// A reminder fee added to an Akonto invoice does not count as billed quote amount. A gross of
    /// 1080 with a fee of 20 counts as 1060.
    /// </summary>
    public static decimal BilledQuoteGross(Invoice akonto)
        => akonto.TotalGross - akonto.ReminderFee;

    /// <summary>
    /// amountOrPercent is a gross amount, or a percentage of the full quote gross, not of the
    /// remainder. Example: total 10800 with 3000 already billed leaves 7800. Then 50% gives 5400
    /// and is accepted, while 80% gives 8640 and is rejected. A fixed amount is used unrounded.
    /// </summary>
    public Invoice CreateAkontoInvoice(Quote quote, decimal amountOrPercent, bool isPercent)
    {
        EnsureQuoteCanBeBilled(quote);
        Recalculate(quote, quote.VatApplied);
        var existing = _invoiceService.GetInvoicesForQuote(quote.Id).Where(i => i.Status != InvoiceStatus.Cancelled).ToList();
        if (existing.Any(i => i.InvoiceType is InvoiceType.Standard or InvoiceType.Final))
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteAlreadyHasStandardOrFinalInvoiceNoAkonto"));
        }

        // The single line of an Akonto invoice can carry only one rate, so quotes whose lines have
        // different effective rates are refused.
        if (!DocumentVatRatePolicy.TryGetSingleEffectiveRate(quote, out var akontoVatRate))
        {
            throw new InvalidOperationException(AppText.T("ErrorAkontoMixedVatRates"));
        }

        var alreadyBilled = existing
            .Where(i => i.InvoiceType == InvoiceType.Akonto)
            .Sum(BilledQuoteGross);
        var remainingGross = Math.Round(quote.TotalGross - alreadyBilled, 2, MidpointRounding.AwayFromZero);
        if (remainingGross <= 0)
        {
            throw new InvalidOperationException(AppText.T("ErrorAkontoAlreadyCoversQuote"));
        }

        var grossAmount = isPercent
            ? Math.Round(quote.TotalGross * amountOrPercent / 100m, 2, MidpointRounding.AwayFromZero)
            : amountOrPercent;
        if (grossAmount <= 0 || grossAmount > remainingGross)
        {
            throw new InvalidOperationException(AppText.T("ErrorAkontoAmountInvalid"));
        }

        var invoice = CreateInvoiceShell(quote, InvoiceType.Akonto);
        // NextInstallmentNo is computed before the invoice is saved, so the new invoice is not
        // counted yet.
        invoice.InstallmentNo = NextInstallmentNo(quote.Id);
        // The line holds a net unit price, chosen so that recalculating the invoice gives back
        // exactly the requested gross where possible.
        var net = NetForGross(grossAmount, akontoVatRate, invoice.VatApplied);
        // The title is set before the line text because both format strings insert invoice.Title.
        invoice.Title = _texts.T(quote.Language, "AkontoInvoiceTitle");
        invoice.Lines.Add(new InvoiceLine
        {
            Position = 1,
            ItemNo = "AKONTO",
            Text = isPercent
                ? string.Format(_texts.T(quote.Language, "AkontoLinePercent"), invoice.Title, amountOrPercent, quote.QuoteNo)
                : string.Format(_texts.T(quote.Language, "AkontoLineAmount"), invoice.Title, quote.QuoteNo),
            Description = quote.Title ?? string.Empty,
            Quantity = 1,
            Unit = _texts.T(quote.Language, "FlatRateUnit"),
            UnitPrice = net,
            VatRate = akontoVatRate
        });
        var invoiceId = _invoiceService.SaveForQuoteBilling(
            invoice,
            quote.Id,
            QuoteStatus.InBilling,
            existing.Select(i => i.Id).ToArray());

        quote.Status = QuoteStatus.InBilling;
        quote.ConvertedInvoiceId = invoiceId;
        return invoice;
    }

    /// <summary>
    /// Rounds gross divided by (1 + rate/100) to cents, then tries the net values 0.03 below to
    /// 0.03 above it in cent steps, seven in all. For each it computes the gross with the real
    /// invoice calculator. The first exact match, which is the lowest net that works, is returned.
    /// Otherwise it returns the highest net whose gross stays below the target, or the plain
    /// rounded net if every candidate lands above. For 1000 at 8.1%, 1000/1.081 ≈ 925.0694, so it
    /// tries 925.04 to 925.10.
    /// </summary>
    internal static decimal NetForGross(decimal grossAmount, decimal vatRate, bool vatApplied)
    {
        if (vatRate <= 0)
        {
            // With no VAT, net and gross are the same.
            return grossAmount;
        }

        var net = Math.Round(grossAmount / (1m + vatRate / 100m), 2, MidpointRounding.AwayFromZero);
        decimal? bestLowerBound = null;
        for (var delta = -0.03m; delta <= 0.03m; delta += 0.01m)
        {
            var candidateNet = net + delta;
            if (candidateNet <= 0)
            {
                continue;
            }

            var grossForCandidate = GrossForNet(candidateNet, vatRate, vatApplied);
            if (grossForCandidate == grossAmount)
            {
                return candidateNet;
            }

            if (grossForCandidate < grossAmount && (bestLowerBound is null || candidateNet > bestLowerBound))
            {
                bestLowerBound = candidateNet;
            }
        }

        return bestLowerBound ?? net;
    }

    /// <summary>
    /// Builds a throwaway one-line invoice and runs InvoiceCalculator on it, so the gross has that
    /// calculator's rounding rather than a formula of its own.
    /// </summary>
    private static decimal GrossForNet(decimal net, decimal vatRate, bool vatApplied)
    {
        var invoice = new Invoice { VatApplied = vatApplied };
        invoice.Lines.Add(new InvoiceLine { Position = 1, Quantity = 1m, UnitPrice = net, VatRate = vatRate });
        new InvoiceCalculator().Recalculate(invoice, vatApplied);
        return invoice.TotalGross;
    }

    /// <summary>
    /// Refuses when a standard or final invoice already exists, or when Akontos leave nothing, or
    /// less than nothing, to bill. The final invoice carries all quote lines plus one negative line
    /// per Akonto.
    /// </summary>
    public Invoice CreateFinalInvoice(Quote quote)
    {
        EnsureQuoteCanBeBilled(quote);
        Recalculate(quote, quote.VatApplied);
        var existing = _invoiceService.GetInvoicesForQuote(quote.Id).Where(i => i.Status != InvoiceStatus.Cancelled).ToList();
        if (existing.Any(i => i.InvoiceType is InvoiceType.Standard or InvoiceType.Final))
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteAlreadyHasStandardOrFinalInvoice"));
        }

        var akontoInvoices = existing
            .Where(i => i.InvoiceType == InvoiceType.Akonto)
            .Select(i => _invoiceService.GetById(i.Id) ?? i)
            .ToList();
        var effectiveVatRates = DocumentVatRatePolicy.GetEffectiveRates(quote);
        // With Akontos present, the quote must have at most one effective rate. Otherwise a net
        // deduction could not be assigned to a rate.
        if (akontoInvoices.Count > 0 && effectiveVatRates.Count > 1)
        {
            throw new InvalidOperationException(AppText.T("ErrorFinalInvoiceMixedVatAkontoUnsupported"));
        }

        var alreadyBilled = akontoInvoices.Sum(BilledQuoteGross);
        var remainingGross = Math.Round(quote.TotalGross - alreadyBilled, 2, MidpointRounding.AwayFromZero);
        if (remainingGross < 0)
        {
            throw new InvalidOperationException(AppText.T("ErrorAkontoExceedsQuote"));
        }

        if (remainingGross == 0)
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteAlreadyFullyBilledByAkonto"));
        }

        var invoice = CreateInvoiceShell(quote, InvoiceType.Final);
        invoice.Title = _texts.T(quote.Language, "FinalInvoiceTitle");
        invoice.InstallmentNo = null;
        invoice.Lines = CopyQuoteLines(quote);
        // Deduction lines are numbered after the copied lines. With three quote lines and two
        // Akontos they get positions 4 and 5.
        var position = invoice.Lines.Count + 1;
        foreach (var akonto in akontoInvoices)
        {
            var akontoRates = DocumentVatRatePolicy.GetEffectiveRates(akonto);
            if (akontoRates.Count != 1)
            {
                throw new InvalidOperationException(AppText.T("ErrorFinalInvoiceAkontoVatRateInvalid"));
            }

            var akontoVatRate = akontoRates[0];
            // The check against the quote's rate is skipped when the quote has no effective rate.
            // Each Akonto must still have exactly one.
            if (effectiveVatRates.Count == 1 && akontoVatRate != effectiveVatRates[0])
            {
                throw new InvalidOperationException(AppText.T("ErrorFinalInvoiceAkontoVatRateInvalid"));
            }

            invoice.Lines.Add(new InvoiceLine
            {
                Position = position++,
                ItemNo = "ABZUG",
                Text = string.Format(_texts.T(quote.Language, "AkontoDeductionLine"), akonto.InvoiceNo),
                Description = akonto.InvoiceDate.ToString("dd.MM.yyyy"),
                Quantity = 1,
                Unit = _texts.T(quote.Language, "FlatRateUnit"),
                UnitPrice = -akonto.SubtotalNet,
                VatRate = akontoVatRate
            });
        }

        var invoiceId = _invoiceService.SaveForQuoteBilling(
            invoice,
            quote.Id,
            QuoteStatus.FullyBilled,
            existing.Select(i => i.Id).ToArray());

        quote.Status = QuoteStatus.FullyBilled;
        quote.ConvertedInvoiceId = invoiceId;
        return invoice;
    }

    /// <summary>
    /// Saves a new quote (Id 0) first. Converted, Rejected and FullyBilled stop billing, while
    /// InBilling and Draft pass, so further Akontos or the final invoice can follow.
    /// </summary>
    private void EnsureQuoteCanBeBilled(Quote quote)
    {
        if (quote.Id == 0)
        {
            Save(quote);
        }

        if (quote.Status is QuoteStatus.Converted or QuoteStatus.Rejected or QuoteStatus.FullyBilled)
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteCannotBeBilledInCurrentStatus"));
        }
    }

    /// <summary>
    /// Starts from InvoiceService's customer draft, then overlays the quote's language, currency,
    /// VAT flag, source reference, notes and title.
    /// </summary>
    private Invoice CreateInvoiceShell(Quote quote, InvoiceType type)
    {
        var invoice = _invoiceService.CreateDraft(quote.CustomerId);
        invoice.InvoiceType = type;
        invoice.Language = quote.Language;
        invoice.Currency = quote.Currency;
        invoice.VatApplied = quote.VatApplied;
        invoice.SourceQuoteId = quote.Id;
        invoice.SourceQuoteNo = quote.QuoteNo;
        invoice.Notes = quote.Notes;
        invoice.Title = quote.Title;
        return invoice;
    }

    /// <summary>
    /// Makes new line objects sorted by position, so changing invoice lines leaves the quote lines
    /// untouched.
    /// </summary>
    private List<InvoiceLine> CopyQuoteLines(Quote quote)
        => quote.Lines.OrderBy(l => l.Position).Select(l => new InvoiceLine
        {
            ProductId = l.ProductId,
            Position = l.Position,
            LineType = l.LineType,
            ItemNo = l.ItemNo,
            Text = l.Text,
            Description = l.Description,
            Quantity = l.Quantity,
            Unit = l.Unit,
            UnitPrice = l.UnitPrice,
            DiscountMode = l.DiscountMode,
            DiscountPercent = l.DiscountPercent,
            DiscountAmount = l.DiscountAmount,
            VatRate = l.VatRate
        }).ToList();

    /// <summary>
    /// Takes the highest installment number among the quote's Akonto invoices plus 1, with a
    /// missing number counting as 0 and no Akontos giving 1. Cancelled invoices are not filtered
    /// out, so their numbers still count.
    /// </summary>
    private int NextInstallmentNo(int quoteId)
        => _invoiceService.GetInvoicesForQuote(quoteId)
            .Where(i => i.InvoiceType == InvoiceType.Akonto)
            .Select(i => i.InstallmentNo ?? 0)
            .DefaultIfEmpty(0)
            .Max()
           + 1;

    /// <summary>
    /// Save throws for these statuses, Accepted and Rejected included; Draft is not locked.
    /// </summary>
    public static bool IsLockedForDirectEditing(QuoteStatus status)
        => status is QuoteStatus.Converted or QuoteStatus.InBilling or QuoteStatus.FullyBilled or QuoteStatus.Accepted or QuoteStatus.Rejected;

    /// <summary>
    /// The clone gets a new number and Draft status, but it keeps the source's dates. Its VAT flag
    /// comes from the current company setting, not from the source. Lines are copied as new objects
    /// in position order, and the clone is saved before it is returned.
    /// </summary>
    public Quote Clone(Quote source)
    {
        var clone = new Quote
        {
            QuoteNo = _quotes.NextQuoteNo(DateTime.Today.Year),
            CustomerId = source.CustomerId,
            Customer = source.Customer ?? _customers.GetById(source.CustomerId),
            QuoteDate = source.QuoteDate,
            ValidUntil = source.ValidUntil,
            Status = QuoteStatus.Draft,
            Language = source.Language,
            Currency = source.Currency,
            VatApplied = _companyRepo.Get().IsVatLiable,
            Title = source.Title,
            Notes = source.Notes,
            Lines = [.. source.Lines.OrderBy(l => l.Position).Select(l => new QuoteLine
            {
                ProductId = l.ProductId,
                Position = l.Position,
                LineType = l.LineType,
                ItemNo = l.ItemNo,
                Text = l.Text,
                Description = l.Description,
                Quantity = l.Quantity,
                Unit = l.Unit,
                UnitPrice = l.UnitPrice,
                DiscountMode = l.DiscountMode,
                DiscountPercent = l.DiscountPercent,
                DiscountAmount = l.DiscountAmount,
                VatRate = l.VatRate
            })]
        };
        Recalculate(clone, clone.VatApplied);
        Save(clone);
        return clone;
    }

    /// <summary>
    /// The shared line service computes the lines, net subtotal and VAT amount. The gross total is
    /// then set as their sum, for example 1000 net plus 81 VAT gives 1081.
    /// </summary>
    public void Recalculate(Quote quote, bool isVatLiable = true)
    {
        DocumentLineCalculationService.Recalculate(quote, isVatLiable);
        quote.TotalGross = quote.SubtotalNet + quote.VatAmount;
    }
}
