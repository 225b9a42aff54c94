/*
 * Renders a financial-year report as an A4 PDF with QuestPDF and writes it to the given path.
 * Generate loads everything it needs up front: the company profile, the year summary, the cashbook
 * rows, the year closing and the receivables still open on 31 December. It then stacks the report
 * sections in one page column, guarding each section with page-break rules, and adds a footer. The
 * section renderers are static helpers that receive their data as parameters. AttachmentIndex is
 * the only renderer that still reads a repository while the document is being laid out. Outflows
 * such as expenses and withdrawals are negated before display so they print as negative amounts.
 */
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace VelteLio.Application.Services;

public sealed class FinancialYearReportService
{
    /// <summary>
    /// Supplies the profile that drives the header, logo, footer and accent colour.
    /// </summary>
    private readonly ICompanyProfileRepository _company;
    /// <summary>
    /// Supplies all report data, and per-entry attachment lists during layout.
    /// </summary>
    private readonly IFinancialRepository _financial;

    public FinancialYearReportService(ICompanyProfileRepository company, IFinancialRepository financial)
    {
        _company = company;
        _financial = financial;
    }

    /// <summary>
    /// Queries every repository before composing, so the section lambdas only read local variables,
    /// except AttachmentIndex. The year must fit DateOnly (1 to 9999), or building the 31 December
    /// cut-off date throws.
    /// </summary>
    public void Generate(int year, string outputPath)
    {
        AppLog.Info($"Financial year PDF generation started. Year={year}, OutputFile={Path.GetFileName(outputPath)}");
        var company = _company.Get();
        var summary = _financial.GetYearSummary(year);
        var rows = _financial.GetCashbook(year);
        var closing = _financial.GetYearClosing(year);
        // Receivables are taken at the year's last day, e.g. year 2023 gives the state on
        // 31.12.2023, matching the section title built from the same year.
        var receivables = _financial.GetOpenReceivablesAt(new DateOnly(year, 12, 31));
        var palette = PdfColorPaletteFactory.Create(company.PdfAccentColor);

        // A bare file name has no directory part; creation is then skipped and the file is written
        // relative to the working directory. CreateDirectory does nothing for a folder that
        // already exists.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        // The page margin is zero and each section adds the shared horizontal padding itself, so
        // the header border and section backgrounds line up. The lambdas run when GeneratePdf lays
        // out the document.
        Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(0);
            page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));
            page.Content().PaddingTop(PdfLayoutPolicy.PageTopMargin).Column(col =>
            {
                col.Spacing(14);
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).Element(c => Header(c, company, year, palette));
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).ShowEntire().Element(c => Intro(c, palette));
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).EnsureSpace(PdfLayoutPolicy.FinancialCompactBlockMinimumHeight).Element(c => Summary(c, summary, palette));
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).EnsureSpace(PdfLayoutPolicy.FinancialTableSectionMinimumHeight).Element(c => Transactions(c, rows, palette));
                // Uses the same filter as ExpenseCategories, so the section is only added when it
                // would have at least one category line.
                if (HasExpenseCategories(rows))
                    col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).EnsureSpace(PdfLayoutPolicy.FinancialCompactBlockMinimumHeight).Element(c => ExpenseCategories(c, rows, summary.Currency, palette));
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).EnsureSpace(PdfLayoutPolicy.FinancialCompactBlockMinimumHeight).Element(c => PrivateMovements(c, summary, palette));
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).EnsureSpace(PdfLayoutPolicy.FinancialSectionMinimumHeight).Element(c => Receivables(c, receivables, summary.Currency, year, palette));
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).EnsureSpace(PdfLayoutPolicy.FinancialSectionMinimumHeight).Element(c => FinancialPosition(c, closing, summary.Currency, year, palette));
                // Matches the filter in AttachmentIndex, which does not exclude cancelled entries,
                // so the index may list cancelled entries too.
                if (rows.Any(x => x.Source == CashbookSource.FinancialEntry && x.HasAttachment))
                    col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).EnsureSpace(PdfLayoutPolicy.FinancialTableSectionMinimumHeight).Element(c => AttachmentIndex(c, rows, palette));
                // EnsureSpace plus ShowEntire keep the short disclaimer in one piece at the end,
                // moving it to a new page rather than splitting it.
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).PaddingTop(2).EnsureSpace(44).ShowEntire().Element(c => Disclaimer(c, palette));
            });
            // Reuses the header title text so every page footer names the report year.
            page.Footer()
                .Element(c => PdfLayoutPolicy.PageFooterWithMargins(
                    c,
                    company,
                    AppText.Format("FinancialReportTitle", year)));
        })).GeneratePdf(outputPath);

        AppLog.Info($"Financial year PDF generated. Year={year}, OutputFile={Path.GetFileName(outputPath)}");
    }

    /// <summary>
    /// Draws a fixed-height band with a bottom rule. On the left is the brand area, and on the
    /// right is a fixed-width title column with a year badge. Without a decodable logo, the company
    /// identity takes the whole brand area.
    /// </summary>
    private static void Header(IContainer container, CompanyProfile company, int year, PdfColorPalette palette)
    {
        container.Height(PdfLayoutPolicy.FirstPageHeaderHeight).BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingBottom(8).Row(row =>
        {
            row.RelativeItem().Row(brand =>
            {
                var logo = DecodeLogo(company);
                if (logo is not null)
                {
                    brand.ConstantItem(PdfLayoutPolicy.LogoWidth).Height(PdfLayoutPolicy.LogoHeight).Image(logo).FitArea();
                    brand.RelativeItem().PaddingLeft(8).Element(c => CompanyIdentity(c, company, palette));
                    return;
                }

                brand.RelativeItem().Element(c => CompanyIdentity(c, company, palette));
            });
            row.ConstantItem(PdfLayoutPolicy.FinancialReportTitleWidth).AlignRight().Column(col =>
            {
                col.Item().Element(c => PdfLayoutPolicy.DocumentTitle(
                    c,
                    AppText.Format("FinancialReportTitle", year),
                    PdfLayoutPolicy.FinancialReportTitleWidth,
                    maximumFontSize: PdfLayoutPolicy.DocumentTitleMaximumFontSize,
                    minimumFontSize: PdfLayoutPolicy.DocumentTitleMinimumFontSize,
                    color: palette.Strong));
                col.Item().PaddingTop(3).AlignRight().Background(palette.SoftBackground).PaddingHorizontal(10).PaddingVertical(3).Text(year.ToString()).SemiBold().FontColor(palette.Accent);
            });
        });
    }

    /// <summary>
    /// Each line has a fixed height with ScaleToFit, so long names or addresses shrink to fit
    /// instead of wrapping and pushing the header past its height. The contact line is skipped when
    /// empty, and the VAT line appears only for VAT-liable companies with a non-blank number.
    /// </summary>
    private static void CompanyIdentity(IContainer container, CompanyProfile company, PdfColorPalette palette)
    {
        container.Column(col =>
        {
            col.Item().Height(16).ScaleToFit().Text(company.CompanyName).Bold().FontSize(14).FontColor(palette.Strong);
            col.Item().Height(9).ScaleToFit().Text($"{company.Street} {company.HouseNo} · {company.PostalCode} {company.City}").FontSize(7).FontColor(Colors.Grey.Darken3);
            var contact = ContactLine(company);
            if (!string.IsNullOrWhiteSpace(contact)) col.Item().Height(9).ScaleToFit().Text(contact).FontSize(7).FontColor(Colors.Grey.Darken3);
            if (company.IsVatLiable && !string.IsNullOrWhiteSpace(company.VatNumber))
                col.Item().Height(9).ScaleToFit().Text(AppText.T("FinancialVat") + ": " + company.VatNumber).FontSize(7).FontColor(Colors.Grey.Darken3);
        });
    }

    private static void Intro(IContainer container, PdfColorPalette palette)
    {
        container.Background(palette.Background).Padding(12).Text(AppText.T("FinancialReportSubtitle")).FontSize(9).SemiBold().FontColor(palette.Strong);
    }

    /// <summary>
    /// Expenses are negated so they print as a deduction. The result row shows CashBasisResult as
    /// stored in the summary; it is not recomputed from the lines above it.
    /// </summary>
    private static void Summary(IContainer container, FinancialYearSummary summary, PdfColorPalette palette)
    {
        container.ShowEntire().Column(col =>
        {
            SectionTitle(col, AppText.T("FinancialSummary"), palette);
            KeyValue(col, AppText.T("FinancialInvoiceIncome"), summary.InvoiceIncome, summary.Currency);
            KeyValue(col, AppText.T("FinancialOtherIncome"), summary.OtherIncome, summary.Currency);
            KeyValue(col, AppText.T("FinancialExpenses"), -summary.Expenses, summary.Currency);
            col.Item().PaddingTop(5).Background(palette.Background).BorderTop(1).BorderColor(Colors.Grey.Lighten2).Padding(8).Row(row =>
            {
                row.RelativeItem().Text(AppText.T("FinancialCashBasisResult")).FontSize(11).Bold().FontColor(palette.Strong);
                row.ConstantItem(PdfLayoutPolicy.FinancialReportAmountColumnWidth).AlignRight().Text(Money(summary.CashBasisResult, summary.Currency)).FontSize(11).Bold().FontColor(palette.Strong);
            });
        });
    }

    /// <summary>
    /// With no rows only the section title is drawn. Cells are emitted five per row in the order of
    /// the column definitions, so a change to the columns must change both places together.
    /// </summary>
    private static void Transactions(IContainer container, IReadOnlyList<CashbookRow> rows, PdfColorPalette palette)
    {
        container.EnsureSpace(PdfLayoutPolicy.FinancialTableSectionMinimumHeight).Column(col =>
        {
            SectionTitle(col, AppText.T("FinancialTransactions"), palette);
            if (rows.Count == 0) return;
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(62);
                    c.ConstantColumn(78);
                    c.RelativeColumn(1.2f);
                    c.RelativeColumn(2f);
                    c.ConstantColumn(95);
                });
                table.Header(header =>
                {
                    HeaderCell(header.Cell(), AppText.T("Date"), palette);
                    HeaderCell(header.Cell(), AppText.T("FinancialType"), palette);
                    HeaderCell(header.Cell(), AppText.T("FinancialCounterparty"), palette);
                    HeaderCell(header.Cell(), AppText.T("Description"), palette);
                    HeaderCell(header.Cell(), AppText.T("Amount"), palette, true);
                });
                // Sorting by date and then SourceId gives a stable order when several rows share a
                // date.
                foreach (var row in rows.OrderBy(x => x.Date).ThenBy(x => x.SourceId))
                {
                    BodyCell(table.Cell(), row.Date.ToString("dd.MM.yyyy"));
                    BodyCell(table.Cell(), RowType(row));
                    BodyCell(table.Cell(), row.Counterparty);
                    // Cancelled rows stay in the list with a marker appended to the description,
                    // and their amount is still printed.
                    BodyCell(table.Cell(), row.Description + (row.IsCancelled ? " (" + AppText.T("FinancialCancelled") + ")" : string.Empty));
                    // Expense and private-withdrawal rows are shown negative; every other type is
                    // shown as stored. For example, an expense stored as 120.00 prints as -120.00.
                    var signed = row.DisplayType is FinancialEntryType.Expense or FinancialEntryType.PrivateWithdrawal ? -row.Amount : row.Amount;
                    BodyCell(table.Cell(), Money(signed, row.Currency), true);
                }
            });
        });
    }

    private static bool HasExpenseCategories(IReadOnlyList<CashbookRow> rows)
        => rows.Any(x => !x.IsCancelled && x.Source == CashbookSource.FinancialEntry && x.DisplayType == FinancialEntryType.Expense);

    private static void ExpenseCategories(IContainer container, IReadOnlyList<CashbookRow> rows, string currency, PdfColorPalette palette)
    {
        // Sums non-cancelled expense entries per category, largest first. For example, one
        // category with 50 and 30 totals 80 and is listed after another category totalling 100.
        // Amounts are formatted with the summary currency, not each row's own currency.
        var groups = rows
            .Where(x => !x.IsCancelled && x.Source == CashbookSource.FinancialEntry && x.DisplayType == FinancialEntryType.Expense)
            .GroupBy(x => x.Category)
            .Select(g => new { Category = g.Key, Amount = g.Sum(x => x.Amount) })
            .OrderByDescending(x => x.Amount)
            .ToList();
        if (groups.Count == 0) return;

        container.EnsureSpace(PdfLayoutPolicy.FinancialCompactBlockMinimumHeight).Column(col =>
        {
            SectionTitle(col, AppText.T("FinancialExpensesByCategory"), palette);
            // The label is looked up by category name, so each category value needs a matching
            // FinancialCategory_ text entry.
            foreach (var group in groups) KeyValue(col, AppText.T("FinancialCategory_" + group.Category), -group.Amount, currency);
        });
    }

    /// <summary>
    /// Withdrawals are negated like expenses. The unassigned bank receipts line and its hint appear
    /// only when that amount is above zero.
    /// </summary>
    private static void PrivateMovements(IContainer container, FinancialYearSummary summary, PdfColorPalette palette)
    {
        container.ShowEntire().Column(col =>
        {
            SectionTitle(col, AppText.T("FinancialPrivateMovements"), palette);
            KeyValue(col, AppText.T("FinancialPrivateContributions"), summary.PrivateContributions, summary.Currency);
            KeyValue(col, AppText.T("FinancialPrivatePaidExpenses"), summary.PrivatePaidExpenses, summary.Currency);
            KeyValue(col, AppText.T("FinancialPrivateWithdrawals"), -summary.PrivateWithdrawals, summary.Currency);
            if (summary.UnassignedBankReceipts > 0m)
            {
                KeyValue(col, AppText.T("FinancialUnassignedBankReceipts"), summary.UnassignedBankReceipts, summary.Currency);
                col.Item().PaddingTop(2).Text(AppText.T("FinancialUnassignedBankReceiptsHint")).FontSize(7).FontColor(Colors.Grey.Darken2);
            }
        });
    }

    /// <summary>
    /// Pure mapping with no state, sorted by invoice date and then invoice number. The number is
    /// compared as a string, so "10" sorts before "9".
    /// </summary>
    internal static IReadOnlyList<ReceivableRenderRow> BuildReceivableRenderRows(
        IReadOnlyList<OpenReceivableAtDate> receivables)
        => receivables
            .OrderBy(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNo)
            .Select(x => new ReceivableRenderRow(x.InvoiceNo, x.CustomerName, x.OpenAmount, x.Currency, x.InvoiceDate))
            .ToList();

    /// <summary>
    /// When nothing is open, a notice replaces the table. Rows use their own currency. The total is
    /// the plain sum of OpenAmount over all input items, formatted with the currency passed in.
    /// </summary>
    private static void Receivables(IContainer container, IReadOnlyList<OpenReceivableAtDate> receivables, string currency, int year, PdfColorPalette palette)
    {
        var renderRows = BuildReceivableRenderRows(receivables);
        container.EnsureSpace(PdfLayoutPolicy.FinancialSectionMinimumHeight).Column(col =>
        {
            SectionTitle(col, AppText.Format("FinancialReceivablesAt", year), palette);
            if (renderRows.Count == 0)
            {
                col.Item().ShowEntire().Text(AppText.T("FinancialNoReceivables")).FontColor(Colors.Grey.Darken2);
                return;
            }
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(c => { c.ConstantColumn(95); c.RelativeColumn(1); c.ConstantColumn(PdfLayoutPolicy.FinancialReportAmountColumnWidth); });
                table.Header(header =>
                {
                    HeaderCell(header.Cell(), AppText.T("InvoiceNo"), palette);
                    HeaderCell(header.Cell(), AppText.T("Customer"), palette);
                    HeaderCell(header.Cell(), AppText.T("Amount"), palette, true);
                });
                foreach (var item in renderRows)
                {
                    BodyCell(table.Cell(), item.InvoiceNo);
                    BodyCell(table.Cell(), item.CustomerName);
                    BodyCell(table.Cell(), Money(item.OpenAmount, item.Currency), true);
                }
            });
            col.Item().PaddingTop(5).AlignRight().ShowEntire().Background(palette.Background).PaddingHorizontal(8).PaddingVertical(5).Text(AppText.T("FinancialTotal") + ": " + Money(receivables.Sum(x => x.OpenAmount), currency)).Bold().FontColor(palette.Strong);
        });
    }

    /// <summary>
    /// Keeps the positions in the order the closing provides them; grouping happens in
    /// FinancialPosition.
    /// </summary>
    internal static IReadOnlyList<FinancialPositionRenderRow> BuildFinancialPositionRenderRows(
        FinancialYearClosing closing)
        => closing.Positions
            .Select(x => new FinancialPositionRenderRow(x.PositionType, x.Label, x.Amount))
            .ToList();

    /// <summary>
    /// Groups positions by type in ascending enum order, and keeps the source order inside each
    /// group. The heading and the first position share one EnsureSpace block, so a heading is never
    /// left alone at a page bottom. The remaining positions are separate items and may continue on
    /// the next page.
    /// </summary>
    private static void FinancialPosition(IContainer container, FinancialYearClosing closing, string currency, int year, PdfColorPalette palette)
    {
        var renderRows = BuildFinancialPositionRenderRows(closing);
        container.EnsureSpace(PdfLayoutPolicy.FinancialSectionMinimumHeight).Column(col =>
        {
            SectionTitle(col, AppText.Format("FinancialPositionAt", year), palette);
            if (renderRows.Count == 0)
            {
                col.Item().ShowEntire().Text(AppText.T("FinancialPositionNotRecorded")).FontColor(Colors.Grey.Darken2);
                return;
            }
            foreach (var group in renderRows.GroupBy(x => x.PositionType).OrderBy(x => x.Key))
            {
                var positions = group.ToList();
                if (positions.Count == 0) continue;
                col.Item().PaddingTop(4).EnsureSpace(42).Column(groupCol =>
                {
                    groupCol.Item().Text(AppText.T("FinancialYearPositionType_" + group.Key)).SemiBold().FontColor(palette.Strong);
                    groupCol.Item().PaddingTop(2).Element(c => KeyValue(c, positions[0].Label, positions[0].Amount, currency));
                });
                foreach (var item in positions.Skip(1))
                    col.Item().Element(c => KeyValue(c, item.Label, item.Amount, currency));
            }
        });
    }

    /// <summary>
    /// Flattened receivable line used by the renderer and returned by BuildReceivableRenderRows.
    /// </summary>
    internal sealed record ReceivableRenderRow(
        string InvoiceNo,
        string CustomerName,
        decimal OpenAmount,
        string Currency,
        DateOnly InvoiceDate);

    /// <summary>
    /// Flattened closing position used by FinancialPosition.
    /// </summary>
    internal sealed record FinancialPositionRenderRow(
        FinancialYearPositionType PositionType,
        string Label,
        decimal Amount);

    /// <summary>
    /// An instance method because it calls the repository for each entry during layout. It writes
    /// one table row per attachment and repeats the entry date on each. Entries whose lookup
    /// returns no attachments add no rows.
    /// </summary>
    private void AttachmentIndex(IContainer container, IReadOnlyList<CashbookRow> rows, PdfColorPalette palette)
    {
        var entries = rows
            .Where(x => x.Source == CashbookSource.FinancialEntry && x.HasAttachment)
            .OrderBy(x => x.Date)
            .ThenBy(x => x.SourceId)
            .ToList();
        if (entries.Count == 0) return;

        container.EnsureSpace(PdfLayoutPolicy.FinancialTableSectionMinimumHeight).Column(col =>
        {
            SectionTitle(col, AppText.T("FinancialAttachmentIndex"), palette);
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(62);
                    c.RelativeColumn(2.2f);
                    c.RelativeColumn(1.8f);
                });

                table.Header(header =>
                {
                    HeaderCell(header.Cell(), AppText.T("Date"), palette);
                    HeaderCell(header.Cell(), AppText.T("FinancialAttachments"), palette);
                    HeaderCell(header.Cell(), "SHA-256", palette);
                });

                foreach (var entry in entries)
                {
                    foreach (var attachment in _financial.GetAttachments(entry.SourceId))
                    {
                        // Smaller font sizes, 6.5 for the hash, help long file names and
                        // 64-character hex digests fit their columns.
                        BodyCell(table.Cell(), entry.Date.ToString("dd.MM.yyyy"), false, 7f);
                        BodyCell(table.Cell(), attachment.OriginalFileName, false, 7f);
                        BodyCell(table.Cell(), attachment.Sha256, false, 6.5f);
                    }
                }
            });
        });
    }

    private static void Disclaimer(IContainer container, PdfColorPalette palette)
    {
        container.BorderTop(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingTop(8).Text(AppText.T("FinancialReportDisclaimer")).FontSize(7).FontColor(Colors.Grey.Darken2);
    }

    /// <summary>
    /// Uppercases with invariant culture so titles do not change with the current culture.
    /// </summary>
    private static void SectionTitle(ColumnDescriptor col, string text, PdfColorPalette palette)
    {
        col.Item().PaddingBottom(5).Text(text.ToUpperInvariant()).FontSize(8).SemiBold().FontColor(palette.Accent);
    }

    /// <summary>
    /// Adds a new column item for the line. FinancialPosition calls the container overload directly
    /// when it already has an item.
    /// </summary>
    private static void KeyValue(ColumnDescriptor col, string label, decimal value, string currency)
    {
        col.Item().Element(c => KeyValue(c, label, value, currency));
    }

    /// <summary>
    /// PreventPageBreak keeps a label and its amount on the same page.
    /// </summary>
    private static void KeyValue(IContainer container, string label, decimal value, string currency)
    {
        container.PreventPageBreak().PaddingVertical(2).Row(row =>
        {
            row.RelativeItem().Text(label);
            row.ConstantItem(PdfLayoutPolicy.FinancialReportAmountColumnWidth).AlignRight().Text(Money(value, currency));
        });
    }

    /// <summary>
    /// Header cells are styled alike; alignRight is set only for amount columns so headings sit
    /// above right-aligned figures.
    /// </summary>
    private static void HeaderCell(IContainer container, string text, PdfColorPalette palette, bool alignRight = false)
    {
        var c = container.Background(Colors.Grey.Lighten5).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(6);
        if (alignRight) c.AlignRight().Text(text).FontSize(8).SemiBold().FontColor(palette.Strong);
        else c.Text(text).FontSize(8).SemiBold().FontColor(palette.Strong);
    }

    /// <summary>
    /// A null value is printed as empty text. Each cell avoids page breaks, so its text never
    /// splits across pages.
    /// </summary>
    private static void BodyCell(IContainer container, string value, bool alignRight = false, float fontSize = 7.5f)
    {
        var c = container.PreventPageBreak().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(4);
        if (alignRight) c.AlignRight().Text(value ?? string.Empty).FontSize(fontSize);
        else c.Text(value ?? string.Empty).FontSize(fontSize);
    }

    /// <summary>
    /// Invoice payments always use one fixed label whatever their DisplayType. Other rows use a
    /// text key built from the enum member name.
    /// </summary>
    private static string RowType(CashbookRow row) =>
        row.Source == CashbookSource.InvoicePayment
            ? AppText.T("FinancialEntryType_InvoicePayment")
            : AppText.T("FinancialEntryType_" + row.DisplayType);

    /// <summary>
    /// All amounts pass through the shared formatter, so the tables and totals format money the
    /// same way.
    /// </summary>
    private static string Money(decimal value, string currency) => PdfLayoutPolicy.FormatMoney(value, currency);

    /// <summary>
    /// Returns null for a blank value. Invalid Base64 is logged and also returns null, so a bad
    /// logo only drops the image and never stops the report.
    /// </summary>
    private static byte[]? DecodeLogo(CompanyProfile company)
    {
        if (string.IsNullOrWhiteSpace(company.LogoBase64)) return null;
        try { return Convert.FromBase64String(company.LogoBase64); }
        catch (Exception ex) { AppLog.Error(ex); return null; }
    }

    /// <summary>
    /// Joins the non-blank email, phone and website with " · ". For example, only an email and a
    /// website give "email · website". All blank gives an empty string, which CompanyIdentity
    /// skips.
    /// </summary>
    private static string ContactLine(CompanyProfile company)
        => string.Join(" · ", new[] { company.Email, company.Phone, company.Website }.Where(x => !string.IsNullOrWhiteSpace(x)));
}
