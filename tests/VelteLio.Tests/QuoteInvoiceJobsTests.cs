/*
 * Integration tests that drive the quote and invoice services and repositories through one
 * disposable TestServices instance per test and then read stored records back to check them. Each
 * test sets up the company and a customer first, then builds drafts, saves them, and asserts on
 * totals, status changes and the operations that are refused. Quotes move from Draft to Accepted
 * to InBilling or FullyBilled. Invoices follow their own status rules, number corrections and
 * payment bookkeeping.
 */
using VelteLio.Application.Services;
using VelteLio.Domain;

namespace VelteLio.Tests;

public sealed class QuoteInvoiceJobsTests
{
    /// <summary>
    /// Supplies the payment dates and the year prefix that the invoice number correction expects.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Sets up the company and saves a quote with a single line at 8.1% VAT, so net = quantity ×
    /// price. For example, 2 × 500 gives 1000 net and 1081.00 gross.
    /// </summary>
    private static Quote SavedQuote(TestServices s, decimal quantity, decimal price)
    {
        s.SetUpCompany();
        var quote = s.QuoteService.CreateDraft(s.AddCustomer().Id);
        quote.Lines.Add(new QuoteLine { Position = 1, Text = "Arbeit", Quantity = quantity, UnitPrice = price, VatRate = 8.1m });
        s.QuoteService.Save(quote);
        return quote;
    }

    [Fact]
    public void Quote_lines_from_products_with_discounts_give_vat_totals_and_the_clone_is_a_new_draft()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        var customer = s.AddCustomer();
        var product = new Product { Sku = "B-1", NameDe = "Beratung", UnitPrice = 100m, DiscountPercent = 10m, DiscountFromQuantity = 5m };
        s.Products.Save(product);
        var quote = s.QuoteService.CreateDraft(customer.Id);
        // The product gives 10% off from quantity 5. This line gets 5 × 100 × 0.9 = 450, and the
        // next one (quantity 2) keeps full price: 200.
        quote.Lines.Add(s.QuoteService.CreateLineFromProduct(product, quote.Language, 5m));
        quote.Lines.Add(s.QuoteService.CreateLineFromProduct(product, quote.Language, 2m));
        // The document discount takes 10% of the 650 line sum, which is 65, leaving 585 net. VAT
        // at 8.1% is 47.385, rounded to 47.39, for a gross of 632.39.
        quote.Lines.Add(new QuoteLine { LineType = DocumentLineType.DocumentDiscount, DiscountPercent = 10m });
        // Positions follow list order, so the discount line is number 3.
        for (var i = 0; i < quote.Lines.Count; i++) quote.Lines[i].Position = i + 1;

        s.QuoteService.Save(quote);

        Assert.Equal(new[] { 10m, 0m }, quote.Lines.Take(2).Select(l => l.DiscountPercent));
        var saved = s.Quotes.GetById(quote.Id)!;
        Assert.Equal((585.00m, 47.39m, 632.39m), (saved.SubtotalNet, saved.VatAmount, saved.TotalGross));
        Assert.Equal(65.00m, saved.DocumentDiscountApplied);
        var clone = s.QuoteService.Clone(saved);
        Assert.NotEqual(saved.QuoteNo, clone.QuoteNo);
        Assert.Equal((QuoteStatus.Draft, 632.39m), (s.Quotes.GetById(clone.Id)!.Status, s.Quotes.GetById(clone.Id)!.TotalGross));
        // The draft filter with this search text finds both the original and its clone.
        Assert.Equal(2, s.Quotes.GetQuotes(QuoteStatus.Draft, "Muster").Count);
        s.Quotes.Delete(clone.Id);
        Assert.Null(s.Quotes.GetById(clone.Id));
    }

    [Fact]
    public void A_new_quote_or_invoice_whose_line_insert_rolled_back_is_stored_when_saved_again()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        var customer = s.AddCustomer();
        var quote = s.QuoteService.CreateDraft(customer.Id);
        // ProductId 4242 points at no saved product, so the first save of each document must fail.
        quote.Lines.Add(new QuoteLine { Position = 1, ProductId = 4242, Text = "Arbeit", Quantity = 1m, UnitPrice = 100m, VatRate = 8.1m });
        var invoice = s.InvoiceService.CreateDraft(customer.Id);
        invoice.Lines.Add(new InvoiceLine { Position = 1, ProductId = 4242, Text = "Arbeit", Quantity = 1m, UnitPrice = 100m, VatRate = 8.1m });
        Assert.ThrowsAny<Exception>(() => s.QuoteService.Save(quote));
        Assert.ThrowsAny<Exception>(() => s.InvoiceService.Save(invoice));

        // Clearing the bad reference and saving again must store the document with exactly one
        // line. This shows that the failed insert left nothing behind.
        quote.Lines[0].ProductId = null;
        invoice.Lines[0].ProductId = null;
        s.QuoteService.Save(quote);
        s.InvoiceService.Save(invoice);

        Assert.Single(s.Quotes.GetById(quote.Id)!.Lines);
        Assert.Single(s.Invoices.GetById(invoice.Id)!.Lines);
    }

    [Fact]
    public void Accepted_quote_becomes_one_standard_invoice()
    {
        using var s = new TestServices();
        var quote = SavedQuote(s, 2m, 500m);
        quote.Status = QuoteStatus.Accepted;
        s.QuoteService.Save(quote);

        // Conversion of an accepted quote yields a standard invoice linked back through
        // SourceQuoteId. Once the quote is FullyBilled, both a second conversion and deleting the
        // quote are refused.
        var invoice = s.QuoteService.ConvertToInvoice(quote);

        var saved = s.Invoices.GetById(invoice.Id)!;
        Assert.Equal((InvoiceType.Standard, quote.Id, 1081.00m), (saved.InvoiceType, saved.SourceQuoteId, saved.TotalGross));
        Assert.Equal(QuoteStatus.FullyBilled, s.Quotes.GetById(quote.Id)!.Status);
        Assert.Throws<InvalidOperationException>(() => s.QuoteService.ConvertToInvoice(quote));
        Assert.Throws<InvalidOperationException>(() => s.Quotes.Delete(quote.Id));
    }

    [Fact]
    public void Accepted_quote_is_billed_by_an_akonto_percent_and_a_final_invoice_that_deducts_it()
    {
        using var s = new TestServices();
        var quote = SavedQuote(s, 1m, 1000m);
        quote.Status = QuoteStatus.Accepted;
        s.QuoteService.Save(quote);

        // A 30% instalment of the 1000 net gives 300 net and 324.30 gross, and the quote moves to
        // InBilling.
        var akonto = s.QuoteService.CreateAkontoInvoice(quote, 30m, isPercent: true);
        Assert.Equal((InvoiceType.Akonto, 1, 300.00m, 324.30m), (akonto.InvoiceType, akonto.InstallmentNo, akonto.SubtotalNet, akonto.TotalGross));
        Assert.Equal(QuoteStatus.InBilling, s.Quotes.GetById(quote.Id)!.Status);
        // A fixed 800 would bring the billed net to 1100, above the 1000 net of the quote, so it
        // is refused.
        Assert.Throws<InvalidOperationException>(() => s.QuoteService.CreateAkontoInvoice(quote, 800m, isPercent: false));

        // The final invoice bills the full quote and adds an "ABZUG" line of -300 net. Its gross
        // is therefore 1081.00 - 324.30 = 756.70.
        var final = s.QuoteService.CreateFinalInvoice(quote);

        var deduction = s.Invoices.GetById(final.Id)!.Lines.Single(l => l.ItemNo == "ABZUG");
        Assert.Equal(-300.00m, deduction.UnitPrice);
        Assert.Equal(1081.00m - 324.30m, final.TotalGross);
        Assert.Equal(QuoteStatus.FullyBilled, s.Quotes.GetById(quote.Id)!.Status);
        // After the final invoice has deducted the instalment, the instalment invoice can no
        // longer be deleted.
        Assert.Throws<InvalidOperationException>(() => s.Invoices.Delete(akonto.Id));
    }

    [Fact]
    public void Terms_are_saved_in_four_languages_and_quote_and_terms_pdfs_are_written()
    {
        using var s = new TestServices();
        var quote = SavedQuote(s, 1m, 100m);
        s.QuoteTerms.Save(new QuoteTerms { ContentDe = "AGB", ContentFr = "CG", ContentIt = "CG it", ContentEn = "Terms", IncludeInQuotePdf = true });

        var terms = s.QuoteTerms.Get();
        // GetContent returns the text stored for each customer language in DE, FR, IT, EN order.
        Assert.Equal(new[] { "AGB", "CG", "CG it", "Terms" }, new[] { CustomerLanguage.DE, CustomerLanguage.FR, CustomerLanguage.IT, CustomerLanguage.EN }.Select(terms.GetContent));
        var quotePdf = Path.Combine(s.Directory, "offerte.pdf");
        var termsPdf = Path.Combine(s.Directory, "agb.pdf");
        s.QuotePdf.Generate(s.Company.Get(), s.Quotes.GetById(quote.Id)!, quotePdf);
        s.QuotePdf.GenerateTermsPdf(s.Company.Get(), terms, CustomerLanguage.EN, termsPdf);
        // Only checks that both PDF files exist and are not empty. Their content is not inspected.
        Assert.True(new FileInfo(quotePdf).Length > 0 && new FileInfo(termsPdf).Length > 0);
    }

    [Fact]
    public void Status_policy_and_number_correction_follow_the_invoice_state()
    {
        // From Draft the manual choices are Draft, Open and Sent, while a paid invoice offers only
        // Paid.
        Assert.Equal(new[] { InvoiceStatus.Draft, InvoiceStatus.Open, InvoiceStatus.Sent }, InvoiceStatusPolicy.ManualTargets(InvoiceStatus.Draft));
        Assert.Equal(new[] { InvoiceStatus.Paid }, InvoiceStatusPolicy.ManualTargets(InvoiceStatus.Paid));
        using var s = new TestServices();
        s.SetUpCompany();
        var invoice = s.AddInvoice(s.AddCustomer(), 100m);
        Assert.True(s.InvoiceService.CanChangeInvoiceNumber(invoice));
        // "42" does not have the year-dash-number form and is rejected. In the next call the
        // one-character reason "x" is rejected even though the number has the right form.
        Assert.Throws<InvalidOperationException>(() => s.InvoiceService.ChangeInvoiceNumber(invoice.Id, "42", "Tippfehler"));
        Assert.Throws<InvalidOperationException>(() => s.InvoiceService.ChangeInvoiceNumber(invoice.Id, $"{Today.Year}-0042", "x"));

        var renumbered = s.InvoiceService.ChangeInvoiceNumber(invoice.Id, $"{Today.Year}-0042", "Tippfehler");

        Assert.Equal($"{Today.Year}-0042", renumbered.InvoiceNo);
        // Renumbering also produces a new payment reference.
        Assert.NotEqual(invoice.PaymentReference, renumbered.PaymentReference);
        renumbered.Status = InvoiceStatus.Sent;
        s.InvoiceService.Save(renumbered);
        var sent = s.Invoices.GetById(invoice.Id)!;
        // Once the invoice is Sent, its number can no longer be changed.
        Assert.False(s.InvoiceService.CanChangeInvoiceNumber(sent));
        Assert.Throws<InvalidOperationException>(() => s.InvoiceService.ChangeInvoiceNumber(invoice.Id, $"{Today.Year}-0043", "Tippfehler"));
        sent.Status = InvoiceStatus.Open;
        // Moving a sent invoice back to Open is refused on save.
        Assert.Throws<InvalidOperationException>(() => s.InvoiceService.Save(sent));
    }

    [Fact]
    public void Payments_recorded_and_cancelled_change_paid_and_open_amounts_and_status()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        // 206.36 net plus 8.1% VAT (16.715, rounded to 16.72) gives 223.08 gross. This is the open
        // amount the payments below are measured against.
        var invoice = s.AddInvoice(s.AddCustomer(), 206.36m);

        s.Invoices.RecordPayment(invoice.Id, 100m, Today, "Teil");
        Assert.Equal((InvoiceStatus.PartiallyPaid, 100m, 123.08m), State(s, invoice.Id));
        s.Invoices.RecordPayment(invoice.Id, 123.08m, Today, "Rest");
        Assert.Equal((InvoiceStatus.Paid, 223.08m, 0m), State(s, invoice.Id));
        Assert.NotNull(s.Invoices.GetById(invoice.Id)!.PaidAt);
        // With the full 223.08 paid, any further amount is an overpayment and is refused. A paid
        // invoice cannot be deleted either.
        Assert.Throws<InvalidOperationException>(() => s.Invoices.RecordPayment(invoice.Id, 1m, Today, "zu viel"));
        Assert.Throws<InvalidOperationException>(() => s.Invoices.Delete(invoice.Id));

        // Cancelling the second payment brings the paid amount back to 100 and the open amount
        // back to 123.08. The payment stays listed but is flagged as cancelled.
        s.Invoices.CancelPayment(s.Invoices.GetPayments(invoice.Id).Single(p => p.Amount == 123.08m).Id, "Rückbuchung");

        Assert.Equal((InvoiceStatus.PartiallyPaid, 100m, 123.08m), State(s, invoice.Id));
        Assert.Single(s.Invoices.GetPayments(invoice.Id), p => p.IsCancelled);
        // Amounts finer than two decimal places are rejected with ArgumentOutOfRangeException
        // rather than InvalidOperationException.
        Assert.Throws<ArgumentOutOfRangeException>(() => s.Invoices.RecordPayment(invoice.Id, 12.345m, Today, "Rappen"));
    }

    /// <summary>
    /// Returns the stored status and paid amount, together with the open amount reported by the
    /// repository.
    /// </summary>
    private static (InvoiceStatus, decimal, decimal) State(TestServices s, int id)
    {
        var invoice = s.Invoices.GetById(id)!;
        return (invoice.Status, invoice.PaidAmount, s.Invoices.GetOpenAmount(id));
    }

    [Fact]
    public void Invoice_is_found_by_qr_reference_and_search_and_a_draft_is_deleted_while_an_open_one_is_cancelled()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        var customer = s.AddCustomer();
        var open = s.AddInvoice(customer, 100m);
        var draft = s.InvoiceService.CreateDraft(customer.Id);
        // Keeps the second invoice in Draft, so it can be deleted outright and is left out of the
        // open items.
        draft.Status = InvoiceStatus.Draft;
        s.InvoiceService.Save(draft);

        Assert.Equal(InvoicePaymentReferenceType.QrReference, open.PaymentReferenceType);
        // Splits the QR reference into blocks of five characters separated by spaces. The lookup
        // must still find the invoice despite the spaces.
        var grouped = string.Join(' ', open.PaymentReference.Chunk(5).Select(c => new string(c)));
        Assert.Equal(open.Id, s.Invoices.GetByPaymentReference(grouped)!.Id);
        Assert.Equal(2, s.Invoices.GetInvoices(search: "Muster").Count);
        Assert.Equal(open.Id, Assert.Single(s.Invoices.GetOpenItems()).Id);

        s.Invoices.Delete(draft.Id);
        // Deleting a draft removes the row, while deleting an open invoice only marks it
        // Cancelled. A cancelled invoice then refuses a second delete.
        s.Invoices.Delete(open.Id);

        Assert.Null(s.Invoices.GetById(draft.Id));
        Assert.Equal(InvoiceStatus.Cancelled, s.Invoices.GetById(open.Id)!.Status);
        Assert.Empty(s.Invoices.GetOpenItems());
        Assert.Throws<InvalidOperationException>(() => s.Invoices.Delete(open.Id));
    }
}
