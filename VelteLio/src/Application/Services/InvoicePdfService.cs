/*
 * Renders an invoice as a two-page A4 PDF with QuestPDF: positions, totals and payment notes on
 * the first page or pages, and a Swiss QR bill as an SVG on the last page. Generate first settles
 * the invoice totals, validates the QR-bill input and resolves the payment data. It then builds
 * the document, with a pagination component calling back into the private compose methods for the
 * header, table header, rows, summary and trailing block. The QR bill is built from the same
 * payment data and amount due as the printed summary, so both pages show matching figures.
 */
using System.IO;
using Codecrete.SwissQRBill.Generator;
using VelteLio.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace VelteLio.Application.Services;

/// <summary>
/// Holds no state of its own beyond the localization service, so one instance can render any number
/// of invoices; the only data each call changes is the passed invoice, through RecalculateForPdf.
/// </summary>
public sealed class InvoicePdfService(LocalizationService texts)
{
    private readonly LocalizationService _texts = texts;

    /// <summary>
    /// All public overloads end in the five-parameter Generate. The shorter forms pass an empty
    /// related-invoice list, so no akonto overview can appear, and no copy date, so no copy line is
    /// printed.
    /// </summary>
    public void GeneratePdf(CompanyProfile company, Invoice invoice, string outputPath)
        => Generate(company, invoice, outputPath);

    public void GeneratePdf(
        CompanyProfile company,
        Invoice invoice,
        string outputPath,
        IReadOnlyList<Invoice> relatedQuoteInvoices)
        => Generate(company, invoice, outputPath, relatedQuoteInvoices);

    public void Generate(
        CompanyProfile company,
        Invoice invoice,
        string outputPath)
        => Generate(company, invoice, outputPath, []);

    /// <summary>
    /// Runs in a fixed order: totals, validation, payment data, output directory, layout, write.
    /// Any exception from the validator or from QR generation is raised before the PDF is written.
    /// </summary>
    public void Generate(
        CompanyProfile company,
        Invoice invoice,
        string outputPath,
        IReadOnlyList<Invoice> relatedQuoteInvoices,
        DateOnly? copyAsOf = null)
    {
        AppLog.Info(
            $"Invoice PDF generation started. InvoiceId={invoice.Id}, InvoiceNo={invoice.InvoiceNo}, OutputFile={Path.GetFileName(outputPath)}");
        // Mutates the caller's invoice. Draft or unsaved invoices keep freshly calculated totals,
        // while saved non-draft ones keep their stored totals; this happens before validation and
        // before the QR amount is derived.
        RecalculateForPdf(invoice, invoice.VatApplied);
        SwissQrBillInputValidator.ValidateInvoiceForQrBill(company, invoice);
        var payment = SwissQrBillInputValidator.ResolveInvoicePaymentData(company, invoice);

        // A bare file name has no directory part, so nothing is created and the file goes to the
        // working directory.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var l = invoice.Language;
        // Reminder statuses get their own title, and every other status gets the plain invoice
        // title. InvoiceDocumentTitle can still replace this for akonto and final invoices.
        var title = invoice.Status switch
        {
            InvoiceStatus.FirstReminder => _texts.T(l, "Reminder1"),
            InvoiceStatus.SecondReminder => _texts.T(l, "Reminder2"),
            _ => _texts.T(l, "Invoice")
        };

        var qrSvg = GenerateQrSvg(company, invoice, payment);
        var palette = PdfColorPaletteFactory.Create(company.PdfAccentColor);
        // Sorted by Position so that rows print in position order whatever order the collection
        // holds.
        var orderedLines = invoice.Lines.OrderBy(x => x.Position).ToList();
        // The overview appears only on a final invoice that has at least one non-cancelled akonto
        // other than itself. AkontoOverview repeats this exact filter, so the flag and the table
        // rows cannot disagree.
        var hasAkontoOverview = invoice.InvoiceType == InvoiceType.Final
            && relatedQuoteInvoices.Any(x =>
                x.InvoiceType == InvoiceType.Akonto
                && x.Status != InvoiceStatus.Cancelled
                && x.Id != invoice.Id);
        // The document has two page definitions: the flowing positions pages, then a single
        // QR-bill page that always comes last.
        PdfFileWriter.GeneratePdfAtomically(Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(0);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                // Positions as the only pagination component: repeated header,
                // card continuations on long lines, a repeated column header on
                // multi-page tables, and the closing summary plus trailing block
                // after the last position.
                page.Content()
                    .PaddingTop(PdfLayoutPolicy.PageTopMargin)
                    .Dynamic(new PdfPositionsPaginationComponent<PdfPositionPart<InvoiceLine>>(
                        PdfPositionParts.Expand(orderedLines, line => line.Description),
                        composeFirstPagePrefix: c => FirstPagePrefix(c, company, invoice, title, palette, copyAsOf),
                        composeTableHeader: c => PositionHeader(c, invoice.Language, invoice.VatApplied, palette),
                        composeRow: (c, part) => PositionRow(c, invoice, part, invoice.VatApplied, palette),
                        composeSummary: c => ClosingSummary(c, invoice, relatedQuoteInvoices, hasAkontoOverview, palette),
                        composeTrailingBlock: c => InvoiceTrailingBlock(c, company, invoice, payment)));

                page.Footer().Element(c => PdfLayoutPolicy.PageFooterWithMargins(c, company));
            });

            // Zero margins here let the QR slip sit flush with the bottom edge of the sheet.
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(0);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));
                page.Content().Element(c => QrBillPage(c, qrSvg));
            });
        }), outputPath);

        AppLog.Info(
            $"Invoice PDF generated. InvoiceId={invoice.Id}, InvoiceNo={invoice.InvoiceNo}, OutputFile={Path.GetFileName(outputPath)}");
    }

    // Everything before the first position: the combined header plus both
    // address blocks.
    private void FirstPagePrefix(IContainer container, CompanyProfile company, Invoice invoice, string title,
        PdfColorPalette palette, DateOnly? copyAsOf)
    {
        // The fixed height reserves the same top block on every first page. The recipient address
        // is drawn on a separate layer, so its placement (company.RecipientAddressPosition) does
        // not depend on how tall the header content grows.
        container.Height(PdfLayoutPolicy.FirstPageTopBlockHeight).Layers(layers =>
        {
            layers.PrimaryLayer()
                .PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin)
                .Element(c => Header(c, company, invoice, title, palette, copyAsOf));

            layers.Layer()
                .Element(c => PdfLayoutPolicy.RecipientAddress(
                    c,
                    company.RecipientAddressPosition,
                    invoice.Customer!));
        });
    }

    private void Header(IContainer container, CompanyProfile company, Invoice invoice, string title,
        PdfColorPalette palette, DateOnly? copyAsOf)
    {
        container.Height(PdfLayoutPolicy.FirstPageHeaderHeight).BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingBottom(8).Row(row =>
        {
            row.RelativeItem().Row(brand =>
            {
                // The logo is decoded on every header compose. When decoding fails, the identity
                // text takes the whole brand area instead.
                var logo = DecodeLogo(company);
                if (logo != null)
                {
                    brand.ConstantItem(PdfLayoutPolicy.LogoWidth).Height(PdfLayoutPolicy.LogoHeight).Image(logo).FitArea();
                    brand.RelativeItem().PaddingLeft(8).Element(c => CompanyIdentity(c, company, invoice, palette));
                    return;
                }

                brand.RelativeItem().Element(c => CompanyIdentity(c, company, invoice, palette));
            });

            // ScaleToFit shrinks the whole title column rather than wrapping it, so long localized
            // titles or numbers stay inside InvoiceTitleWidth.
            row.ConstantItem(PdfLayoutPolicy.InvoiceTitleWidth).AlignRight().ScaleToFit().Column(col =>
            {
                col.Item().Element(c => PdfLayoutPolicy.DocumentTitle(
                    c,
                    InvoiceDocumentTitle(invoice, title),
                    PdfLayoutPolicy.InvoiceTitleWidth,
                    maximumFontSize: PdfLayoutPolicy.DocumentTitleMaximumFontSize,
                    minimumFontSize: PdfLayoutPolicy.DocumentTitleMinimumFontSize,
                    color: palette.Strong));
                col.Item().PaddingTop(3).AlignRight().Background(palette.SoftBackground).PaddingHorizontal(10)
                    .PaddingVertical(3).Text(_texts.T(invoice.Language, "InvoiceNo") + " " + invoice.InvoiceNo).FontSize(10)
                    .SemiBold().FontColor(palette.Accent);
                col.Item().PaddingTop(3).AlignRight()
                    .Text($"{_texts.T(invoice.Language, "Date")}: {invoice.InvoiceDate:dd.MM.yyyy}").FontSize(8);
                if (!string.IsNullOrWhiteSpace(invoice.SourceQuoteNo))
                {
                    col.Item().AlignRight()
                        .Text(L(invoice.Language, "SourceQuote") + ": " + invoice.SourceQuoteNo)
                        .FontSize(7).SemiBold().FontColor(Colors.Grey.Darken2);
                }
                // The localized CopyAsOf text is used as a format string, and the date is filled
                // in as {0}, for example "12.03.2025".
                if (copyAsOf.HasValue)
                {
                    col.Item().AlignRight()
                        .Text(string.Format(L(invoice.Language, "CopyAsOf"), copyAsOf.Value.ToString("dd.MM.yyyy")))
                        .FontSize(7).SemiBold().FontColor(palette.Accent);
                }
            });
        });
    }

    private void CompanyIdentity(IContainer container, CompanyProfile company, Invoice invoice, PdfColorPalette palette)
    {
        container.Column(col =>
        {
            // Each identity line has a fixed height with ScaleToFit, so long names or addresses
            // shrink instead of pushing the header past FirstPageHeaderHeight.
            col.Item().Height(16).ScaleToFit().Text(company.CompanyName).FontSize(14).Bold().FontColor(palette.Strong);
            col.Item().Height(9).ScaleToFit()
                .Text($"{company.Street} {company.HouseNo} · {company.PostalCode} {company.City}").FontSize(7).FontColor(Colors.Grey.Darken3);
            var contact = ContactLine(company);
            if (!string.IsNullOrWhiteSpace(contact))
                col.Item().Height(9).ScaleToFit().Text(contact).FontSize(7).FontColor(Colors.Grey.Darken3);
            // The VAT number is shown only when VAT applies to this invoice and the company has
            // one.
            if (invoice.VatApplied && !string.IsNullOrWhiteSpace(company.VatNumber))
                col.Item().Height(9).ScaleToFit().Text(_texts.T(invoice.Language, "Vat") + ": " + company.VatNumber).FontSize(7).FontColor(Colors.Grey.Darken3);
        });
    }

    /// <summary>
    /// Returns null for a blank or malformed Base64 string. The decode error is logged rather than
    /// thrown, so a broken logo never stops PDF generation.
    /// </summary>
    private static byte[]? DecodeLogo(CompanyProfile company)
    {
        if (string.IsNullOrWhiteSpace(company.LogoBase64))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(company.LogoBase64);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "DecodeLogo");
            return null;
        }
    }

    /// <summary>
    /// This header is repeated by the pagination component on each page of the table. Its cell
    /// count must match PositionColumns: 7 cells with VAT and 6 without.
    /// </summary>
    private void PositionHeader(IContainer container, CustomerLanguage lang, bool isVatLiable, PdfColorPalette palette)
    {
        container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).Table(table =>
        {
            PositionColumns(table, isVatLiable);
            HeaderCell(table.Cell(), "Pos.", palette);
            HeaderCell(table.Cell(), _texts.T(lang, "Description"), palette);
            HeaderCell(table.Cell(), _texts.T(lang, "Qty"), palette, true);
            HeaderCell(table.Cell(), _texts.T(lang, "Unit"), palette);
            HeaderCell(table.Cell(), _texts.T(lang, "UnitPrice"), palette, true);
            if (isVatLiable)
            {
                HeaderCell(table.Cell(), _texts.T(lang, "Vat"), palette, true);
            }

            HeaderCell(table.Cell(), _texts.T(lang, "Total"), palette, true);
        });
    }

    /// <summary>
    /// Each part is its own one-row table that uses the same column definition, so rows from
    /// separate tables still line up under the repeated header.
    /// </summary>
    private void PositionRow(
        IContainer container,
        Invoice invoice,
        PdfPositionPart<InvoiceLine> part,
        bool isVatLiable,
        PdfColorPalette palette)
    {
        var lang = invoice.Language;
        var line = part.Line;
        // A continuation carries only the rest of a long description. Every other cell is left
        // empty but keeps its border, so the row still spans the full table grid.
        if (part.IsContinuation)
        {
            container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).Table(table =>
            {
                PositionColumns(table, isVatLiable);
                BodyCell(table.Cell(), string.Empty);
                table.Cell()
                    .PreventPageBreak()
                    .BorderBottom(0.5f)
                    .BorderColor(Colors.Grey.Lighten3)
                    .Padding(5)
                    .Element(description => RichTextPdfRenderer.Render(
                        description,
                        part.Description,
                        8,
                        Colors.Grey.Darken2));
                BodyCell(table.Cell(), string.Empty, true);
                UnitCell(table.Cell(), string.Empty);
                BodyCell(table.Cell(), string.Empty, true);
                if (isVatLiable)
                {
                    BodyCell(table.Cell(), string.Empty, true);
                }

                BodyCell(table.Cell(), string.Empty, true);
            });

            return;
        }

        container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).Table(table =>
        {
            PositionColumns(table, isVatLiable);

            BodyCell(table.Cell(), line.Position.ToString());
            table.Cell().PreventPageBreak().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5).Column(c =>
            {
                c.Item().Text(line.Text).SemiBold();
                if (!string.IsNullOrWhiteSpace(part.Description))
                {
                    c.Item()
                        .PaddingTop(2)
                        .Element(description => RichTextPdfRenderer.Render(
                            description,
                            part.Description,
                            8,
                            Colors.Grey.Darken2));
                }

                // An amount discount wins only when it is greater than zero; otherwise a positive
                // percent is shown, even when the mode is Amount. For example, DiscountPercent
                // 12.5 prints "12.5%", and 10 prints "10%".
                if (line.DiscountMode == DiscountType.Amount && line.DiscountAmount > 0)
                {
                    c.Item().PaddingTop(2).Text(_texts.T(lang, "Discount") + ": " + Money(line.DiscountAmount, invoice.Currency)).FontSize(8).FontColor(palette.Accent);
                }
                else if (line.DiscountPercent > 0)
                {
                    c.Item().PaddingTop(2).Text($"{_texts.T(lang, "Discount")}: {line.DiscountPercent:0.##}%").FontSize(8).FontColor(palette.Accent);
                }
            });

            // Document-discount lines show only their description and total; quantity, unit, unit
            // price and VAT rate are blanked.
            var isDocumentDiscount = line.LineType == DocumentLineType.DocumentDiscount;
            BodyCell(table.Cell(), isDocumentDiscount ? string.Empty : line.Quantity.ToString("0.##"), true);
            UnitCell(table.Cell(), isDocumentDiscount ? string.Empty : line.Unit);
            BodyCell(table.Cell(), isDocumentDiscount ? string.Empty : Money(line.UnitPrice, invoice.Currency), true);
            if (isVatLiable)
            {
                BodyCell(table.Cell(), isDocumentDiscount ? string.Empty : $"{line.VatRate:0.##}%", true);
            }

            BodyCell(table.Cell(), Money(line.LineGross, invoice.Currency), true);
        });
    }

    /// <summary>
    /// The single column layout shared by the header, rows and continuations. The VAT column is
    /// inserted only for VAT-liable invoices, and the description column takes whatever width the
    /// fixed columns leave.
    /// </summary>
    private static void PositionColumns(TableDescriptor table, bool isVatLiable)
    {
        table.ColumnsDefinition(cols =>
        {
            cols.ConstantColumn(32);  // Pos.
            cols.RelativeColumn(4);   // Beschreibung
            cols.ConstantColumn(55);  // Menge
            cols.ConstantColumn(PdfLayoutPolicy.PositionUnitColumnWidth);  // Einheit
            cols.ConstantColumn(PdfLayoutPolicy.PositionUnitPriceColumnWidth);  // Preis
            if (isVatLiable)
            {
                cols.ConstantColumn(54);  // MwSt.
            }

            cols.ConstantColumn(PdfLayoutPolicy.PositionTotalAmountColumnWidth); // Total
        });
    }

    /// <summary>
    /// Lists the qualifying akontos by invoice date. Each row's amounts use that akonto's own
    /// currency. The method draws nothing when the filter leaves no akonto.
    /// </summary>
    private void AkontoOverview(IContainer container, Invoice invoice, IReadOnlyList<Invoice> relatedQuoteInvoices, PdfColorPalette palette)
    {
        var l = invoice.Language;
        var akontos = relatedQuoteInvoices
            .Where(x => x.InvoiceType == InvoiceType.Akonto
                && x.Status != InvoiceStatus.Cancelled
                && x.Id != invoice.Id)
            .OrderBy(x => x.InvoiceDate)
            .ToList();
        if (akontos.Count == 0)
        {
            return;
        }

        container.Background(palette.Background).Padding(10).Column(col =>
        {
            SectionTitle(col, L(l, "AkontoOverview"), palette);
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(2);
                    cols.ConstantColumn(72);
                    cols.ConstantColumn(92);
                    cols.ConstantColumn(92);
                    cols.ConstantColumn(92);
                });
                HeaderCell(table.Cell(), _texts.T(l, "InvoiceNo"), palette);
                HeaderCell(table.Cell(), _texts.T(l, "Date"), palette);
                HeaderCell(table.Cell(), L(l, "Amount"), palette, true);
                HeaderCell(table.Cell(), L(l, "Paid"), palette, true);
                HeaderCell(table.Cell(), L(l, "Open"), palette, true);
                foreach (var akonto in akontos)
                {
                    BodyCell(table.Cell(), akonto.InvoiceNo);
                    BodyCell(table.Cell(), akonto.InvoiceDate.ToString("dd.MM.yyyy"));
                    BodyCell(table.Cell(), Money(akonto.TotalGross, akonto.Currency), true);
                    BodyCell(table.Cell(), Money(akonto.PaidAmount, akonto.Currency), true);
                    BodyCell(table.Cell(), Money(akonto.OpenAmount, akonto.Currency), true);
                }
            });
            // The deduction total sums QuoteService.BilledQuoteGross over the listed akontos and
            // is formatted in the final invoice's currency, not in each akonto's currency.
            col.Item().PaddingTop(6).Text(L(l, "AkontoDeduction") + ": " + Money(akontos.Sum(QuoteService.BilledQuoteGross), invoice.Currency)).FontSize(8).SemiBold();
        });
    }

    /// <summary>
    /// Right-aligned block 315 points wide. All figures come from the invoice as settled by
    /// RecalculateForPdf, except the total and amount due, which are derived below.
    /// </summary>
    private void Summary(IContainer container, Invoice invoice, bool isVatLiable, PdfColorPalette palette)
    {
        var l = invoice.Language;
        container.AlignRight().Width(315).Column(col =>
        {
            // With a document discount there are three rows: gross line subtotal, the deducted
            // discount, and net after discount. Without one, a single subtotal row shows
            // SubtotalNet.
            if (invoice.DocumentDiscountApplied > 0)
            {
                col.Item().Element(c => SumRow(c, _texts.T(l, "SubtotalBeforeDiscount"),
                    Money(invoice.LinesSubtotalNet, invoice.Currency), palette));
                col.Item().Element(c => SumRow(c, _texts.T(l, "DocumentDiscounts"),
                    $"- {Money(invoice.DocumentDiscountApplied, invoice.Currency)}", palette, true));
                col.Item().Element(c => SumRow(c, _texts.T(l, "NetAfterDiscount"),
                    Money(invoice.SubtotalNet, invoice.Currency), palette));
            }
            else
            {
                col.Item().Element(c => SumRow(c, _texts.T(l, "Subtotal"),
                    Money(invoice.SubtotalNet, invoice.Currency), palette));
            }

            if (isVatLiable)
            {
                col.Item().Element(c => SumRow(c, _texts.T(l, "Vat"),
                    Money(invoice.VatAmount, invoice.Currency), palette));
            }

            col.Item().PaddingTop(4).Background(palette.Background).BorderTop(1).BorderColor(Colors.Grey.Lighten2)
                .PaddingVertical(5).PaddingLeft(8).PaddingRight(8).Row(row =>
                {
                    row.RelativeItem().Text(_texts.T(l, "Total")).FontSize(12).Bold().FontColor(palette.Strong);
                    // The printed total excludes the reminder fee. For example, TotalGross 1080
                    // with ReminderFee 20 prints 1060.
                    row.ConstantItem(PdfLayoutPolicy.SummaryAmountColumnWidth).AlignRight().Text(Money(InvoiceAmount(invoice), invoice.Currency)).FontSize(12).Bold()
                        .FontColor(palette.Strong);
                });

            // Paid and due rows appear only after a payment. AmountDue never goes below zero, so
            // an overpayment still shows 0 due.
            if (invoice.PaidAmount > 0)
            {
                col.Item().Element(c => SumRow(c, _texts.T(l, "AlreadyPaid"),
                    $"- {Money(invoice.PaidAmount, invoice.Currency)}", palette, true));
                col.Item().Element(c => SumRow(c, _texts.T(l, "AmountDue"),
                    Money(AmountDue(invoice), invoice.Currency), palette));
                // This matches exactly zero, which also covers overpaid invoices because AmountDue
                // is clamped at zero.
                if (AmountDue(invoice) == 0)
                {
                    col.Item().PaddingTop(3).Text(_texts.T(l, "PaidInFull")).FontSize(8).SemiBold().FontColor(palette.Strong);
                }
            }

            col.Item().PaddingTop(3)
                .Text(_texts.PaymentDueDate(l, invoice.DueDate))
                .FontSize(8).FontColor(Colors.Grey.Darken2);
        });
    }

    private void ClosingSummary(
        IContainer container,
        Invoice invoice,
        IReadOnlyList<Invoice> relatedQuoteInvoices,
        bool hasAkontoOverview,
        PdfColorPalette palette)
    {
        // ShowEntire keeps the akonto overview and the summary each on a single page, so neither
        // block is split across a page break.
        container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).Column(col =>
        {
            if (hasAkontoOverview)
            {
                col.Item().PaddingTop(12).ShowEntire()
                    .Element(c => AkontoOverview(c, invoice, relatedQuoteInvoices, palette));
            }

            col.Item().PaddingTop(10).ShowEntire().Element(c => Summary(c, invoice, invoice.VatApplied, palette));
        });
    }

    private void InvoiceTrailingBlock(
        IContainer container,
        CompanyProfile company,
        Invoice invoice,
        InvoiceQrPaymentData payment)
    {
        // Also kept whole with ShowEntire, so the bank and payment note never splits across a page
        // break.
        container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).PaddingTop(16).ShowEntire()
            .Element(c => FooterNote(c, company, invoice, payment));
    }

    private static void QrBillPage(IContainer container, string qrSvg)
    {
        // Page 2 contains only the current QR receipt and payment part.
        container.AlignBottom().Column(col =>
        {
            col.Item().Svg(qrSvg);
        });
    }

    private void FooterNote(IContainer container, CompanyProfile company, Invoice invoice,
        InvoiceQrPaymentData payment)
    {
        var l = invoice.Language;
        // With a QR reference the footer shows the company's own IBAN; otherwise it shows the
        // account IBAN resolved for the payment.
        var footerIban = payment.ReferenceType == InvoicePaymentReferenceType.QrReference
            ? company.Iban
            : payment.AccountIban;
        container.BorderTop(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingTop(9).AlignCenter().Column(col =>
        {
            col.Item().Text(L(l, "BankConnection") + ": IBAN " + SwissQrBillInputValidator.FormatIban(footerIban)).FontSize(7).FontColor(Colors.Grey.Darken2);
            col.Item().Text(_texts.PaymentTermsText(l, company.PaymentTermsDays) + ". " + _texts.T(l, "ThankYou")).FontSize(7).FontColor(Colors.Grey.Darken2);
            // Phone alone does not trigger this line, but when it prints, ContactLine also
            // includes a phone number if one is set.
            if (!string.IsNullOrWhiteSpace(company.Website) || !string.IsNullOrWhiteSpace(company.Email))
            {
                col.Item().Text(ContactLine(company)).FontSize(7).FontColor(Colors.Grey.Darken2);
            }
        });
    }

    private static void SectionTitle(ColumnDescriptor col, string title, PdfColorPalette palette)
    {
        col.Item().Text(title.ToUpperInvariant()).FontSize(8).SemiBold().FontColor(palette.Accent);
        // An empty item that acts only as a 5-point gap below the title.
        col.Item().PaddingBottom(5);
    }

    private static void HeaderCell(IContainer cell, string text, PdfColorPalette palette, bool right = false)
    {
        var container = cell.Background(Colors.Grey.Lighten5).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(6);
        if (right)
        {
            container.AlignRight().Text(text).SemiBold().FontColor(palette.Strong);
        }
        else
        {
            container.Text(text).SemiBold().FontColor(palette.Strong);
        }
    }

    private static void BodyCell(IContainer cell, string text, bool right = false)
    {
        // PreventPageBreak keeps a position from being split across pages.
        var container = cell.PreventPageBreak().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5);
        if (right)
        {
            container.AlignRight().Text(text);
        }
        else
        {
            container.Text(text);
        }
    }

    private static void UnitCell(IContainer cell, string text)
    {
        PdfLayoutPolicy.PositionUnitCell(
            cell.PreventPageBreak().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5),
            text);
    }

    /// <summary>
    /// The highlight flag adds the palette background, which marks the subtracted rows (discount,
    /// already paid) in the summary.
    /// </summary>
    private static void SumRow(IContainer container, string label, string value, PdfColorPalette palette, bool highlight = false)
    {
        var c = container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3);
        if (highlight)
        {
            c = c.Background(palette.Background);
        }

        c.PaddingVertical(4).PaddingLeft(8).PaddingRight(5).Row(row =>
        {
            row.RelativeItem().Text(label);
            row.ConstantItem(PdfLayoutPolicy.SummaryAmountColumnWidth).AlignRight().Text(value).SemiBold();
        });
    }

    private static void InfoLine(ColumnDescriptor col, string label, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        col.Item().PaddingTop(3).Text(text =>
        {
            text.Span(label + ": ").SemiBold();
            text.Span(value);
        });
    }

    private string GenerateQrSvg(CompanyProfile company, Invoice invoice, InvoiceQrPaymentData payment)
    {
        var customer = invoice.Customer!;
        // The account has its spaces removed, and a blank creditor or debtor country code falls
        // back to "CH". The invoice customer must be present, since the debtor address and message
        // read from it.
        var bill = new Bill
        {
            Account = payment.AccountIban.Replace(" ", ""),
            Creditor = new Address
            {
                Name = company.CompanyName,
                Street = company.Street,
                HouseNo = company.HouseNo,
                PostalCode = company.PostalCode,
                Town = company.City,
                CountryCode = string.IsNullOrWhiteSpace(company.CountryCode) ? "CH" : company.CountryCode
            },
            Amount = AmountDue(invoice) > 0 ? AmountDue(invoice) : null,
            Currency = invoice.Currency,
            Debtor = new Address
            {
                Name = customer.Name,
                Street = customer.Street,
                HouseNo = customer.HouseNo,
                PostalCode = customer.PostalCode,
                Town = customer.City,
                CountryCode = string.IsNullOrWhiteSpace(customer.CountryCode) ? "CH" : customer.CountryCode
            },
            Reference = payment.StructuredReference,
            UnstructuredMessage = BuildPaymentMessage(invoice.InvoiceNo, customer.Name, payment.LegacyReference),
            Format = new BillFormat
            {
                Language = MapLanguage(invoice.Language),
                GraphicsFormat = GraphicsFormat.SVG,
                OutputSize = OutputSize.A4PortraitSheet
            }
        };

        try
        {
            // The library returns SVG markup as bytes, which is decoded as UTF-8 for the second
            // page's Svg element.
            var bytes = QRBill.Generate(bill);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (QRBillValidationException ex)
        {
            // Validation errors from the library are logged and rethrown as
            // InvalidOperationException with a localized message; the original exception is kept
            // as the inner exception.
            var wrapped = new InvalidOperationException(
                AppText.Format("ErrorSwissQrBillValidationFailed", ex.Message),
                ex);
            AppLog.Error("Swiss QR bill generation failed validation.", wrapped);
            throw wrapped;
        }
    }

    /// <summary>
    /// Joins invoice number, customer name and optional legacy reference, then cuts the result to
    /// 140 characters. For example, "R-1001" and "Muster AG" give "R-1001 / Muster AG", and with
    /// reference "77" give "R-1001 / Muster AG / Ref 77".
    /// </summary>
    private static string BuildPaymentMessage(string invoiceNo, string customerName, string? legacyReference)
    {
        var value = string.IsNullOrWhiteSpace(legacyReference)
            ? invoiceNo + " / " + customerName
            : $"{invoiceNo} / {customerName} / Ref {legacyReference}";
        return value.Length <= 140 ? value : value[..140];
    }

    /// <summary>
    /// Any customer language other than FR, IT or EN renders the bill in German.
    /// </summary>
    private static Language MapLanguage(CustomerLanguage language) => language switch
    {
        CustomerLanguage.FR => Language.FR,
        CustomerLanguage.IT => Language.IT,
        CustomerLanguage.EN => Language.EN,
        _ => Language.DE
    };

    /// <summary>
    /// Akonto and final invoices always get their own title, even in reminder status. All other
    /// types keep the status-based fallback title.
    /// </summary>
    private string InvoiceDocumentTitle(Invoice invoice, string fallback)
        => invoice.InvoiceType switch
        {
            InvoiceType.Akonto => _texts.T(invoice.Language, "AkontoInvoiceTitle"),
            InvoiceType.Final => _texts.T(invoice.Language, "FinalInvoiceTitle"),
            _ => fallback
        };

    private string L(CustomerLanguage language, string key) => _texts.T(language, key);

    /// <summary>
    /// For example, TotalGross 1080 with ReminderFee 20 gives 1060.
    /// </summary>
    internal static decimal InvoiceAmount(Invoice invoice) => invoice.TotalGross - invoice.ReminderFee;

    /// <summary>
    /// Clamped at zero. For example, an amount of 1060 with 500 paid gives 560, and with 1100 paid
    /// gives 0.
    /// </summary>
    internal static decimal AmountDue(Invoice invoice) => Math.Max(0, InvoiceAmount(invoice) - invoice.PaidAmount);

    /// <summary>
    /// Always runs InvoiceCalculator on the passed invoice. For a saved invoice that is not a
    /// draft, only the three stored totals are put back afterwards, and a warning is logged when
    /// they differ from the new values. Anything else the calculator sets stays as recalculated.
    /// </summary>
    internal static void RecalculateForPdf(Invoice invoice, bool isVatLiable)
    {
        var storedTotals = (invoice.SubtotalNet, invoice.VatAmount, invoice.TotalGross);
        new InvoiceCalculator().Recalculate(invoice, isVatLiable);
        // Id 0 or Draft status keeps the recalculated totals.
        if (invoice.Id != 0 && invoice.Status != InvoiceStatus.Draft)
        {
            var recalculatedTotals = (invoice.SubtotalNet, invoice.VatAmount, invoice.TotalGross);
            if (recalculatedTotals != storedTotals)
            {
                AppLog.Warning(
                    $"Invoice PDF uses stored totals that differ from a recalculation. InvoiceId={invoice.Id}, StoredGross={storedTotals.TotalGross}, RecalculatedGross={recalculatedTotals.TotalGross}");
            }

            (invoice.SubtotalNet, invoice.VatAmount, invoice.TotalGross) = storedTotals;
        }
    }

    private static string Money(decimal value, string currency)
        => PdfLayoutPolicy.FormatMoney(value, currency);

    private static string FormatReference(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return string.Empty;
        }

        return string.Join(" ", reference.Replace(" ", "").Chunk(5).Select(c => new string(c)));
    }

    private static string FormatIban(string iban)
    {
        if (string.IsNullOrWhiteSpace(iban))
        {
            return string.Empty;
        }

        return string.Join(" ", iban.Replace(" ", "").Chunk(4).Select(c => new string(c)));
    }

    /// <summary>
    /// Joins the non-blank values among phone, email and website with " | ", in that order, and
    /// returns an empty string when all three are blank.
    /// </summary>
    private static string ContactLine(CompanyProfile company)
    {
        var parts = new[] { company.Phone, company.Email, company.Website }.Where(x => !string.IsNullOrWhiteSpace(x));
        return string.Join(" | ", parts);
    }

}
