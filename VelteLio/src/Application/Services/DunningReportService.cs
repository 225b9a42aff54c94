/*
 * Writes an A4 PDF report for a dunning run and returns the path of the written file. GeneratePdf
 * first picks a file name that does not collide with an existing one. It then totals the created
 * items per currency and builds the QuestPDF document top to bottom: header, intro banner, count
 * cards, amounts table, one card per item, and a footer. The static helpers hold no state. Each
 * one receives the company, run date, items or the shared palette that GeneratePdf derives once
 * and passes down.
 */
using VelteLio.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace VelteLio.Application.Services;

/// <summary>
/// Renders a PDF summary of one completed dunning run.
/// </summary>
public sealed class DunningReportService
{
    /// <summary>
    /// Throws on a null company or item list. The output directory is not checked here, so a null
    /// or empty path is rejected by Directory.CreateDirectory instead. The method writes exactly
    /// one new file and never overwrites an existing report.
    /// </summary>
    public string GeneratePdf(
        DateOnly runDate,
        string outputDirectory,
        CompanyProfile company,
        IReadOnlyList<DunningRunExecutionItem> items)
    {
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(items);

        // CreateDirectory does nothing when the folder already exists. It must run before the
        // existence checks and the final write, both of which need the folder in place.
        Directory.CreateDirectory(outputDirectory);
        // The stem is the run date in year_month_day form with underscores, followed by the
        // localized report name. Reports for the same day therefore share a stem and are told
        // apart only by the numeric suffix below.
        var fileStem = $"{runDate:yyyy_MM_dd}_{AppText.T("DunningReportFileStem")}";
        var filePath = Path.Combine(outputDirectory, $"{fileStem}.pdf");

        // If the plain name is taken, the loop tries stem_2.pdf, then stem_3.pdf and so on until
        // it finds a free name. For example, with stem.pdf and stem_2.pdf present, the file is
        // written as stem_3.pdf.
        var suffix = 2;
        while (File.Exists(filePath))
        {
            filePath = Path.Combine(outputDirectory, $"{fileStem}_{suffix}.pdf");
            suffix++;
        }

        var palette = PdfColorPaletteFactory.Create(company.PdfAccentColor);
        // Only Created items count toward money totals. A blank currency falls back to the company
        // default, and grouping ignores case, so "eur" and "EUR" merge into one row labelled with
        // the first spelling met. For example, two created EUR items with fees 5 and 7.50 give one
        // row with Fee 12.50. Rows are sorted by currency name in the current culture.
        var generatedAmounts = items
            .Where(x => x.Result == DunningRunItemResult.Created)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Currency) ? company.DefaultCurrency : x.Currency.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new AmountSummaryRow(
                group.Key,
                group.Sum(x => x.OpenAmountBeforeFee),
                group.Sum(x => x.Fee),
                group.Sum(x => x.TotalDue)))
            .OrderBy(x => x.Currency, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // The page margin is zero, so every content item below adds its own 28-point
                // horizontal padding and the footer is laid out by its helper independently.
                page.Margin(0, Unit.Point);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                page.Content().PaddingTop(20, Unit.Point).Column(col =>
                {
                    col.Spacing(14);

                    col.Item().PaddingHorizontal(28, Unit.Point).Element(c =>
                        Header(c, company, runDate, palette));

                    // ShowEntire keeps the intro and the count cards unsplit. If one does not fit
                    // in the remaining space, it moves whole to the next page.
                    col.Item().PaddingHorizontal(28, Unit.Point).ShowEntire().Element(c =>
                        Intro(c, palette));

                    col.Item().PaddingHorizontal(28, Unit.Point).ShowEntire().Element(c =>
                        RunSummary(c, items, palette));

                    // EnsureSpace starts the section on a fresh page when less than the given
                    // height remains. This keeps a section title from being left alone at the
                    // bottom of a page.
                    col.Item().PaddingHorizontal(28, Unit.Point).EnsureSpace(92).Element(c =>
                        Amounts(c, generatedAmounts, palette));

                    col.Item().PaddingHorizontal(28, Unit.Point).EnsureSpace(118).Element(c =>
                        Items(c, items, palette));
                });

                page.Footer().Element(c => PdfLayoutPolicy.PageFooterWithMargins(
                    c,
                    company,
                    AppText.T("DunningReportTitle")));
            });
        }).GeneratePdf(filePath);

        // Only the file name is logged, not the full output path.
        AppLog.Info(
            $"Dunning run PDF report generated. RunDate={runDate:yyyy-MM-dd}, Items={items.Count}, OutputFile={Path.GetFileName(filePath)}");
        return filePath;
    }

    /// <summary>
    /// The header has a fixed height of 78 points. The left part holds the company identity with an
    /// optional logo, and the right part is a 280-point column with the title and a run-date badge.
    /// </summary>
    private static void Header(IContainer container, CompanyProfile company, DateOnly runDate, PdfColorPalette palette)
    {
        container.Height(78, Unit.Point).BorderBottom(1, Unit.Point).BorderColor(Colors.Grey.Lighten3).PaddingBottom(
            8,
            Unit.Point).Row(row =>
        {
            row.RelativeItem().Row(brand =>
            {
                // A missing or undecodable logo yields null, and the header then falls back to the
                // text-only identity taking the full left width.
                var logoBytes = DecodeLogo(company);
                if (logoBytes is not null)
                {
                    // The logo box is 102 by 34 points. FitArea scales the image to fit that box
                    // without distorting it.
                    brand.ConstantItem(102, Unit.Point).Height(34, Unit.Point).Image(logoBytes).FitArea();
                    brand.RelativeItem().PaddingLeft(8, Unit.Point).Element(c => CompanyIdentity(c, company, palette));
                }
                else
                {
                    brand.RelativeItem().Element(c => CompanyIdentity(c, company, palette));
                }
            });

            row.ConstantItem(280, Unit.Point).AlignRight().Column(col =>
            {
                col.Item().Element(c => PdfLayoutPolicy.DocumentTitle(
                    c,
                    AppText.T("DunningReportTitle"),
                    PdfLayoutPolicy.FinancialReportTitleWidth,
                    maximumFontSize: PdfLayoutPolicy.DocumentTitleMaximumFontSize,
                    minimumFontSize: PdfLayoutPolicy.DocumentTitleMinimumFontSize,
                    color: palette.Strong));
                col.Item()
                    .PaddingTop(3, Unit.Point)
                    .AlignRight()
                    .Background(palette.SoftBackground)
                    .PaddingHorizontal(10, Unit.Point)
                    .PaddingVertical(3, Unit.Point)
                    .Text($"{AppText.T("DunningReportRunDate")}: {Date(runDate)}")
                    .SemiBold()
                    .FontColor(palette.Accent);
            });
        });
    }

    /// <summary>
    /// Each line has a fixed height with ScaleToFit, so a long name or address shrinks its text
    /// instead of growing past the fixed header height.
    /// </summary>
    private static void CompanyIdentity(IContainer container, CompanyProfile company, PdfColorPalette palette)
    {
        container.Column(col =>
        {
            col.Item().Height(16, Unit.Point).ScaleToFit().Text(company.CompanyName).Bold().FontSize(14).FontColor(palette.Strong);
            col.Item().Height(9, Unit.Point).ScaleToFit().Text($"{company.Street} {company.HouseNo} · {company.PostalCode} {company.City}")
                .FontSize(7).FontColor(Colors.Grey.Darken3);

            // Only non-blank contact values are joined with a middle dot. Two filled values give
            // one separator, and when all three are blank the line is left out entirely.
            var contact = string.Join(
                " · ",
                new[] { company.Email, company.Phone, company.Website }.Where(value => !string.IsNullOrWhiteSpace(value)));
            if (!string.IsNullOrWhiteSpace(contact))
            {
                col.Item().Height(9, Unit.Point).ScaleToFit().Text(contact).FontSize(7).FontColor(Colors.Grey.Darken3);
            }
        });
    }

    private static void Intro(IContainer container, PdfColorPalette palette)
    {
        container.Background(palette.Background).Padding(12, Unit.Point).Text(AppText.T("DunningReportSubtitle"))
            .SemiBold()
            .FontSize(9)
            .FontColor(palette.Strong);
    }

    /// <summary>
    /// Shows four equal-width cards. The first is the total item count; the others count items
    /// whose result is Created, Skipped or Error.
    /// </summary>
    private static void RunSummary(IContainer container, IReadOnlyList<DunningRunExecutionItem> items, PdfColorPalette palette)
    {
        container.Row(row =>
        {
            row.Spacing(8, Unit.Point);
            SummaryCard(row.RelativeItem(), AppText.T("DunningReportProcessed"), items.Count, palette);
            SummaryCard(row.RelativeItem(), AppText.T("DunningRunResultCreated"), items.Count(x => x.Result == DunningRunItemResult.Created), palette);
            SummaryCard(row.RelativeItem(), AppText.T("DunningRunResultSkipped"), items.Count(x => x.Result == DunningRunItemResult.Skipped), palette);
            SummaryCard(row.RelativeItem(), AppText.T("DunningRunResultError"), items.Count(x => x.Result == DunningRunItemResult.Error), palette);
        });
    }

    private static void SummaryCard(IContainer container, string label, int value, PdfColorPalette palette)
    {
        container.Border(1, Unit.Point).BorderColor(Colors.Grey.Lighten3).Background(palette.SoftBackground).PaddingVertical(
            8,
            Unit.Point).PaddingHorizontal(10, Unit.Point)
            .Column(col =>
            {
                // The count is formatted with the application culture, matching the dates and
                // money elsewhere in the report.
                col.Item().Text(value.ToString(AppText.CurrentCulture)).Bold().FontSize(15).FontColor(palette.Strong);
                col.Item().PaddingTop(1, Unit.Point).Text(label).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
            });
    }

    private static void Amounts(IContainer container, IReadOnlyList<AmountSummaryRow> amounts, PdfColorPalette palette)
    {
        container.Column(col =>
        {
            SectionTitle(col, AppText.T("DunningReportAmounts"), palette);
            // The list is empty when no item was Created, and then a placeholder note replaces the
            // table.
            if (amounts.Count == 0)
            {
                col.Item().Background(Colors.Grey.Lighten5).Padding(9, Unit.Point).Text(AppText.T("DunningReportNoGeneratedAmounts"))
                    .FontSize(8)
                    .FontColor(Colors.Grey.Darken2);
                return;
            }

            col.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Uses a fixed 64-point currency column and three equal shares of the
                    // remaining width for the money columns.
                    columns.ConstantColumn(64, Unit.Point);
                    columns.RelativeColumn();
                    columns.RelativeColumn();
                    columns.RelativeColumn();
                });

                // A QuestPDF table header is repeated at the top of each page the table continues
                // onto.
                table.Header(header =>
                {
                    HeaderCell(header.Cell(), AppText.T("DunningReportCurrency"), palette);
                    HeaderCell(header.Cell(), AppText.T("DunningReportOpenBeforeFee"), palette, alignRight: true);
                    HeaderCell(header.Cell(), AppText.T("DunningReportFee"), palette, alignRight: true);
                    HeaderCell(header.Cell(), AppText.T("DunningReportTotalDue"), palette, alignRight: true);
                });

                foreach (var amount in amounts)
                {
                    BodyCell(table.Cell(), amount.Currency);
                    BodyCell(table.Cell(), Money(amount.OpenBeforeFee, amount.Currency), alignRight: true);
                    BodyCell(table.Cell(), Money(amount.Fee, amount.Currency), alignRight: true);
                    // The row values come from the grouped totals, so each figure is a sum over
                    // all created items in that currency. The total due is drawn bold in the
                    // palette's strong color.
                    BodyCell(table.Cell(), Money(amount.TotalDue, amount.Currency), alignRight: true, emphasize: true, palette: palette);
                }
            });
        });
    }

    private static void Items(IContainer container, IReadOnlyList<DunningRunExecutionItem> items, PdfColorPalette palette)
    {
        container.Column(col =>
        {
            col.Spacing(7, Unit.Point);
            SectionTitle(col, AppText.T("DunningReportItems"), palette);

            // With no items the section shows only its title.
            if (items.Count == 0)
            {
                return;
            }

            foreach (var item in items)
            {
                // Each item is a bordered card. EnsureSpace moves a card to the next page when
                // less than 105 points remain, so a card never starts in a sliver at the page
                // bottom.
                col.Item().EnsureSpace(105).Border(1, Unit.Point).BorderColor(Colors.Grey.Lighten3).Padding(8, Unit.Point).Column(itemCol =>
                {
                    itemCol.Spacing(4, Unit.Point);
                    itemCol.Item().Row(row =>
                    {
                        row.RelativeItem().Text(item.InvoiceNo).Bold().FontSize(9).FontColor(palette.Strong);
                        // Error results are drawn in the palette's strong color so they stand out;
                        // all other results are grey.
                        row.RelativeItem().AlignRight().Text(DunningText.RunItemResult(item.Result)).SemiBold().FontSize(8)
                            .FontColor(item.Result == DunningRunItemResult.Error ? palette.Strong : Colors.Grey.Darken3);
                    });
                    itemCol.Item().Text(item.CustomerName).FontSize(8).FontColor(Colors.Grey.Darken3);

                    // Each DetailPair renders two label-value cells side by side. A missing date
                    // renders as an empty value through Date.
                    DetailPair(itemCol, AppText.T("DunningReportOriginalDueDate"), Date(item.DueDate),
                        AppText.T("DunningReportNewDeadline"), Date(item.PaymentDeadline), palette);
                    DetailPair(itemCol, AppText.T("DunningReportLevel"), DunningText.Level(item.Level),
                        AppText.T("DunningReportResult"), DunningText.RunItemResult(item.Result), palette);
                    DetailPair(itemCol, AppText.T("DunningReportInvoiceDate"), Date(item.InvoiceDate),
                        AppText.T("DunningReportInvoiceAmount"), Money(item.InvoiceAmount, item.Currency), palette);
                    DetailPair(itemCol, AppText.T("DunningReportPaidAmount"), Money(item.PaidAmount, item.Currency),
                        AppText.T("DunningReportOpenBeforeFee"), Money(item.OpenAmountBeforeFee, item.Currency), palette);
                    DetailPair(itemCol, AppText.T("DunningReportFee"), Money(item.Fee, item.Currency),
                        AppText.T("DunningReportTotalDue"), Money(item.TotalDue, item.Currency), palette);

                    // The reason is flattened to a single line by NormalizeInline before it is
                    // shown.
                    if (!string.IsNullOrWhiteSpace(item.Reason))
                    {
                        itemCol.Item().Element(c => FullWidthDetail(
                            c,
                            AppText.T("DunningReportReason"),
                            NormalizeInline(item.Reason),
                            palette));
                    }

                    // Only the file name of the generated dunning PDF is shown, not its folder.
                    if (!string.IsNullOrWhiteSpace(item.PdfPath))
                    {
                        itemCol.Item().Element(c => FullWidthDetail(
                            c,
                            AppText.T("DunningReportPdfFile"),
                            Path.GetFileName(item.PdfPath),
                            palette));
                    }
                });
            }
        });
    }

    /// <summary>
    /// Splits the row into two equal-width cells with 12 points between them, each drawn by
    /// DetailValue.
    /// </summary>
    private static void DetailPair(
        ColumnDescriptor column,
        string leftLabel,
        string leftValue,
        string rightLabel,
        string rightValue,
        PdfColorPalette palette)
    {
        column.Item().Row(row =>
        {
            row.Spacing(12, Unit.Point);
            row.RelativeItem().Element(c => DetailValue(c, leftLabel, leftValue, palette));
            row.RelativeItem().Element(c => DetailValue(c, rightLabel, rightValue, palette));
        });
    }

    private static void DetailValue(IContainer container, string label, string value, PdfColorPalette palette)
    {
        container.Background(Colors.Grey.Lighten5).PaddingHorizontal(6, Unit.Point).PaddingVertical(
            4,
            Unit.Point).DefaultTextStyle(style => style.FontSize(7.3f)).Text(text =>
        {
            text.Span($"{label}: ").SemiBold().FontColor(palette.Strong);
            text.Span(value).FontColor(Colors.Grey.Darken3);
        });
    }

    /// <summary>
    /// Uses the same label and value styling as DetailValue but without the background, spanning
    /// the whole card width for longer text.
    /// </summary>
    private static void FullWidthDetail(IContainer container, string label, string value, PdfColorPalette palette)
    {
        container.PaddingHorizontal(2, Unit.Point).PaddingVertical(1, Unit.Point)
            .DefaultTextStyle(style => style.FontSize(7.3f))
            .Text(text =>
            {
                text.Span($"{label}: ").SemiBold().FontColor(palette.Strong);
                text.Span(value).FontColor(Colors.Grey.Darken3);
            });
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, splits on LF, trims each part, drops blank parts and joins
    /// the rest with single spaces. For example, "First\r\n\r\n  second " becomes "First second".
    /// </summary>
    private static string NormalizeInline(string value)
    {
        return string.Join(
            ' ',
            value.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static void SectionTitle(ColumnDescriptor column, string title, PdfColorPalette palette)
    {
        column.Item()
            .PaddingBottom(5, Unit.Point)
            .BorderBottom(1, Unit.Point)
            .BorderColor(palette.Accent)
            .Text(title)
            .Bold()
            .FontSize(11)
            .FontColor(palette.Strong);
    }

    private static void HeaderCell(IContainer container, string value, PdfColorPalette palette, bool alignRight = false)
    {
        var cell = container.Background(palette.Background)
            .BorderBottom(1, Unit.Point).BorderColor(palette.Accent)
            .PaddingHorizontal(4, Unit.Point).PaddingVertical(5, Unit.Point);

        // Right alignment is applied before Text because alignment belongs to the container, not
        // the text span.
        if (alignRight)
        {
            cell.AlignRight().Text(value).Bold().FontSize(7).FontColor(palette.Strong);
            return;
        }

        cell.Text(value).Bold().FontSize(7).FontColor(palette.Strong);
    }

    private static void BodyCell(
        IContainer container,
        string value,
        bool alignRight = false,
        float fontSize = 8.0f,
        bool emphasize = false,
        PdfColorPalette? palette = null)
    {
        // PreventPageBreak keeps a single cell from being split across two pages.
        var cell = container.PreventPageBreak()
            .BorderBottom(0.5f, Unit.Point).BorderColor(Colors.Grey.Lighten3)
            .PaddingHorizontal(4, Unit.Point).PaddingVertical(5, Unit.Point);

        // A null value is shown as empty text rather than passed to QuestPDF.
        var text = alignRight ? cell.AlignRight().Text(value ?? string.Empty) : cell.Text(value ?? string.Empty);
        text.FontSize(fontSize);

        if (emphasize)
        {
            // Emphasis uses the palette's strong color when one is given and otherwise dark grey.
            text.Bold().FontColor(palette?.Strong ?? Colors.Grey.Darken4);
        }
    }

    private static string Money(decimal value, string currency)
    {
        return PdfLayoutPolicy.FormatMoney(value, currency);
    }

    /// <summary>
    /// Uses the culture's short date pattern and returns an empty string for null.
    /// </summary>
    private static string Date(DateOnly? value)
    {
        return value?.ToString("d", AppText.CurrentCulture) ?? string.Empty;
    }

    /// <summary>
    /// Returns the raw image bytes, or null when no logo is set or decoding fails. Either way,
    /// report generation carries on.
    /// </summary>
    private static byte[]? DecodeLogo(CompanyProfile company)
    {
        if (string.IsNullOrWhiteSpace(company.LogoBase64))
        {
            return null;
        }

        try
        {
            // Convert.FromBase64String throws FormatException on malformed input. That case is
            // caught below, logged, and the report is drawn without a logo.
            return Convert.FromBase64String(company.LogoBase64);
        }
        catch (Exception exception)
        {
            AppLog.Error("Could not decode the company logo for a dunning run report.", exception);
            return null;
        }
    }

    /// <summary>
    /// Holds one amounts-table row: the currency key and the summed open, fee and total-due values
    /// of its created items.
    /// </summary>
    private sealed record AmountSummaryRow(
        string Currency,
        decimal OpenBeforeFee,
        decimal Fee,
        decimal TotalDue);
}
