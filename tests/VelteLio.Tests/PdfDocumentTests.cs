/*
 * Generates quote, dunning, year-report and invoice PDFs through the application services and
 * reads them back with PdfPig to check their text. Read returns the page count and the text of all
 * pages, and Money formats amounts the way the PDF layout does, so expected strings match the
 * rendered ones.
 */
using UglyToad.PdfPig;
using VelteLio.Application.Services;
using VelteLio.Domain;

namespace VelteLio.Tests;

/// <summary>The PDF documents written through the QuestPDF stand-in, read back with PdfPig.</summary>
public sealed class PdfDocumentTests
{
    /// <summary>
    /// Page texts are joined with newlines so a phrase cannot be formed across two pages.
    /// </summary>
    private static (int Pages, string Text) Read(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return (pdf.NumberOfPages, string.Join("\n", pdf.GetPages().Select(page => page.Text)));
    }

    /// <summary>
    /// Uses the layout's own money format, so the expected strings match whatever separators the
    /// PDF prints.
    /// </summary>
    private static string Money(decimal value) => PdfLayoutPolicy.FormatMoney(value, "CHF");

    [Fact]
    public void Quote_pdf_holds_number_customer_lines_and_the_terms_only_when_asked()
    {
        using var s = new TestServices();
        var company = s.SetUpCompany();
        var customer = s.AddCustomer("Müller Bau AG");
        var quote = s.QuoteService.CreateDraft(customer.Id);
        // 2 × 120 plus 300 for the line with no quantity gives net 540; at 8.1 % that is 583.74
        // gross, the total checked below.
        quote.Lines.Add(new QuoteLine { Position = 1, Text = "Beratung Küche", Quantity = 2, UnitPrice = 120m });
        quote.Lines.Add(new QuoteLine { Position = 2, Text = "Montage", Description = "Einbau vor Ort", UnitPrice = 300m });
        var path = Path.Combine(s.Directory, "quote.pdf");
        // Only a German terms text is stored, and it is switched off for quote PDFs.
        s.QuoteTerms.Save(new QuoteTerms { ContentDe = "Gerichtsstand ist Zürich.", IncludeInQuotePdf = false });

        s.QuotePdf.Generate(company, quote, path);
        var text = Read(path).Text;
        foreach (var expected in new[] { quote.QuoteNo, customer.Name, "Beratung Küche", "Einbau vor Ort", Money(583.74m) })
            Assert.Contains(expected, text);
        // While the switch is off, the terms stay out of the PDF.
        Assert.DoesNotContain("Gerichtsstand", text);

        s.QuoteTerms.SetIncludeInQuotePdf(true);
        s.QuotePdf.Generate(company, quote, path);
        Assert.Contains("Gerichtsstand ist Zürich.", Read(path).Text);

        // With the terms switched on, a customer language without a terms text stops the PDF.
        quote.Language = CustomerLanguage.FR;
        Assert.Throws<InvalidOperationException>(() => s.QuotePdf.Generate(company, quote, path));
    }

    [Fact]
    public void Dunning_letter_and_run_report_hold_the_invoice_number_and_open_amount()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        // A net 500 invoice that fell due 30 days ago, so 540.50 gross is open and it can be
        // dunned.
        var invoice = s.AddInvoice(s.AddCustomer(), 500m, dueInDays: -30);

        var result = s.DunningRun.Execute(DateOnly.FromDateTime(DateTime.Today), [invoice.Id], Path.Combine(s.Directory, "dunning"));

        var item = Assert.Single(result.Items);
        Assert.Equal(DunningRunItemResult.Created, item.Result);
        Assert.Equal(540.50m, item.OpenAmountBeforeFee);
        // Both the dunning letter and the run report must show the invoice number and the open
        // amount.
        foreach (var path in new[] { item.PdfPath!, result.ReportPath! })
        {
            var text = Read(path).Text;
            Assert.Contains(invoice.InvoiceNo, text);
            Assert.Contains(Money(540.50m), text);
        }
    }

    [Fact]
    public void Year_report_holds_the_years_totals()
    {
        using var s = new TestServices();
        s.SetUpCompany();
        var year = DateTime.Today.Year;
        // Income 1200 and expense 450.25 in the same year give a result of 749.75; the expense is
        // shown as a negative amount.
        foreach (var (type, amount, description) in new[] { (FinancialEntryType.OtherIncome, 1200m, "Kursgebühr"), (FinancialEntryType.Expense, 450.25m, "Büromaterial") })
        {
            var entry = s.Financial.CreateNew(type);
            (entry.EntryDate, entry.Amount, entry.Counterparty, entry.Description) = (new DateOnly(year, 3, 1), amount, "Muster", description);
            s.Financial.Save(entry, []);
        }

        var path = Path.Combine(s.Directory, "year.pdf");
        s.FinancialYearReport.Generate(year, path);

        var text = Read(path).Text;
        foreach (var expected in new[] { Money(1200m), Money(-450.25m), Money(749.75m), "Kursgebühr", "Büromaterial" })
            Assert.Contains(expected, text);
    }

    [Fact]
    public void Long_invoice_runs_over_more_than_one_page_with_every_line_once()
    {
        using var s = new TestServices();
        var company = s.SetUpCompany();
        var invoice = s.InvoiceService.CreateDraft(s.AddCustomer().Id);
        // Two-digit numbers keep one line's text from being part of another, as "Nr. 1" would be
        // part of "Nr. 10".
        for (var i = 1; i <= 45; i++)
            invoice.Lines.Add(new InvoiceLine { Position = i, Text = $"Leistung Nr. {i:00}", UnitPrice = 10m * i });
        var path = Path.Combine(s.Directory, "invoice.pdf");

        s.InvoicePdf.Generate(company, invoice, path);

        var (pages, text) = Read(path);
        // With 45 lines the invoice has to run past two pages.
        Assert.True(pages > 2, $"{pages} pages");
        for (var i = 1; i <= 45; i++)
            Assert.Equal(2, text.Split($"Leistung Nr. {i:00}").Length);
    }
}
