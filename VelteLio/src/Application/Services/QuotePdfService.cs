/*
 * Renders a quote, and separately a standalone terms document, into A4 PDF files with QuestPDF.
 * Generate first recalculates the quote's totals, then orders its lines by Position and splits
 * long descriptions into parts. A pagination component places the first-page prefix, the table
 * header, one row per part, the summary and the closing acceptance block. When terms content
 * resolves for the quote's language, a second page section holds a terms appendix built from
 * grouped chunks. Both entry points create the target directory, write through
 * PdfFileWriter.GeneratePdfAtomically and take every language-dependent label from the injected
 * LocalizationService.
 */
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace VelteLio.Application.Services;

public sealed class QuotePdfService
{
    /// <summary>
    /// Source of every localized label, looked up by the customer's language and a key.
    /// </summary>
    private readonly LocalizationService _texts;
    /// <summary>
    /// Optional; when null, ResolveTermsContent returns null, so quote PDFs get no terms appendix.
    /// GenerateTermsPdf does not use it.
    /// </summary>
    private readonly IQuoteTermsRepository? _termsRepository;

    public QuotePdfService(LocalizationService texts, IQuoteTermsRepository? termsRepository = null)
    {
        _texts = texts;
        _termsRepository = termsRepository;
    }

    /// <summary>
    /// Forwards unchanged to Generate.
    /// </summary>
    public void GeneratePdf(CompanyProfile company, Quote quote, string outputPath) => Generate(company, quote, outputPath);

    /// <summary>
    /// Writes the quote PDF to outputPath. It mutates the passed quote through Recalculate, and it
    /// throws InvalidOperationException when the quote has no customer or when enabled terms lack
    /// the quote's language.
    /// </summary>
    public void Generate(CompanyProfile company, Quote quote, string outputPath)
    {
        AppLog.Info($"Quote PDF generation started. QuoteId={quote.Id}, QuoteNo={quote.QuoteNo}, OutputFile={Path.GetFileName(outputPath)}");
        // The check comes before any directory is created, because FirstPagePrefix and
        // SignatureBlock dereference quote.Customer with the null-forgiving operator.
        if (quote.Customer == null)
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteCustomerMissing"));
        }

        // For a bare file name GetDirectoryName yields an empty value, so no directory is created
        // and the path is used as given.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Runs before any layout so that line totals, subtotal, VAT and TotalGross shown in the
        // table and summary are current; the results are written into the quote object itself.
        Recalculate(quote, quote.VatApplied);
        var lang = quote.Language;
        var title = _texts.T(lang, "Quote");
        var palette = PdfColorPaletteFactory.Create(company.PdfAccentColor);
        // Row order on the page is Position order; OrderBy is stable, so lines with equal
        // positions keep their list order.
        var orderedLines = quote.Lines
            .OrderBy(x => x.Position)
            .ToList();
        // May throw when terms are enabled but empty for this language, which aborts generation
        // before anything is rendered or written.
        var termsContent = ResolveTermsContent(quote.Language);
        // Checks visible text rather than raw content, so markup without any text counts as no
        // terms. The flag also decides whether the signature block mentions the terms.
        var hasTerms = !string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(termsContent));

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(0);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                // PdfPositionParts.Expand splits each line's Description into parts, where later
                // parts are continuations. The component receives those parts plus callbacks for
                // the first-page prefix, the table header, each row, the closing summary and the
                // trailing acceptance block.
                page.Content().PaddingTop(PdfLayoutPolicy.PageTopMargin).Dynamic(
                    new PdfPositionsPaginationComponent<PdfPositionPart<QuoteLine>>(
                        PdfPositionParts.Expand(orderedLines, static line => line.Description),
                        c => FirstPagePrefix(c, company, quote, title, palette),
                        c => PositionHeader(c, quote.Language, quote.VatApplied, palette),
                        (c, part) => PositionRow(c, quote, part, quote.VatApplied, palette),
                        c => ClosingSummary(c, quote, palette),
                        c => QuoteTrailingBlock(c, company, quote, palette, hasTerms)));

                page.Footer().Element(c => PdfLayoutPolicy.PageFooterWithMargins(c, company));
            });

            // The appendix is its own page section, so it starts on a fresh page after the quote.
            if (hasTerms)
            {
                ComposeTermsAppendix(container, company, quote, palette, termsContent!);
            }
        });
        PdfFileWriter.GeneratePdfAtomically(document, outputPath);

        AppLog.Info($"Quote PDF generated. QuoteId={quote.Id}, QuoteNo={quote.QuoteNo}, OutputFile={Path.GetFileName(outputPath)}");
    }

    /// <summary>
    /// Builds a standalone terms PDF in one language, independent of the repository and of its
    /// IncludeInQuotePdf flag. It throws InvalidOperationException when that language's content has
    /// no visible text.
    /// </summary>
    public void GenerateTermsPdf(CompanyProfile company, QuoteTerms terms, CustomerLanguage language, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(terms);
        var content = terms.GetContent(language);
        if (string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(content)))
        {
            throw new InvalidOperationException(AppText.Format("TermsPdfMissingLanguage", language.ToString()));
        }

        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var palette = PdfColorPaletteFactory.Create(company.PdfAccentColor);
        // Uses the same chunking and heading pairing as the quote appendix, so both layouts
        // paginate the same way.
        var groups = BuildTermsGroups(content);
        var documentTitle = L(language, "TermsAndConditions");
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(0);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));
                page.Content().PaddingTop(PdfLayoutPolicy.PageTopMargin).Column(column =>
                {
                    column.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).Element(c => TermsDocumentHeader(c, company, language, documentTitle, palette));
                    column.Item().Height(14);
                    foreach (var group in groups)
                    {
                        // includeHeading is false because the page header already carries the
                        // document title, so the appendix section heading would repeat it.
                        column.Item().Element(c => RenderTermsGroup(
                            c, language, group, includeHeading: false, palette: palette));
                    }
                });
                // The footer carries the terms title as its label, unlike the quote page footer.
                page.Footer().Element(c => PdfLayoutPolicy.PageFooterWithMargins(c, company, documentTitle));
            });
        });
        PdfFileWriter.GeneratePdfAtomically(document, outputPath);

        AppLog.Info($"Terms PDF generated. Language={language}, OutputFile={Path.GetFileName(outputPath)}");
    }

    /// <summary>
    /// Same layout as Header, but the right column shows the language name as a badge instead of
    /// quote number and dates.
    /// </summary>
    private void TermsDocumentHeader(
        IContainer container,
        CompanyProfile company,
        CustomerLanguage language,
        string title,
        PdfColorPalette palette)
    {
        // Fixed height plus bottom border keeps the header band identical to the quote header; the
        // row splits brand on the left from the fixed-width title column.
        container.Height(PdfLayoutPolicy.FirstPageHeaderHeight).BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingBottom(8).Row(row =>
        {
            row.RelativeItem().Row(brand =>
            {
                // With a decodable logo, the identity text sits beside it; the return keeps the
                // identity from being added a second time at full width.
                var logo = DecodeLogo(company);
                if (logo != null)
                {
                    brand.ConstantItem(PdfLayoutPolicy.LogoWidth).Height(PdfLayoutPolicy.LogoHeight).Image(logo).FitArea();
                    brand.RelativeItem().PaddingLeft(8).Element(c => TermsCompanyIdentity(c, company, palette));
                    return;
                }

                brand.RelativeItem().Element(c => TermsCompanyIdentity(c, company, palette));
            });

            // ScaleToFit shrinks the title column's content rather than letting long titles
            // overflow the fixed width.
            row.ConstantItem(PdfLayoutPolicy.QuoteTitleWidth).AlignRight().ScaleToFit().Column(col =>
            {
                col.Item().Element(c => PdfLayoutPolicy.DocumentTitle(
                    c,
                    title,
                    PdfLayoutPolicy.QuoteTitleWidth,
                    maximumFontSize: PdfLayoutPolicy.DocumentTitleMaximumFontSize,
                    minimumFontSize: PdfLayoutPolicy.DocumentTitleMinimumFontSize,
                    color: palette.Strong));
                // Prints the enum name of the language as it stands, not a localized label.
                col.Item().PaddingTop(3).AlignRight()
                    .Background(palette.SoftBackground).PaddingHorizontal(10).PaddingVertical(3)
                    .Text(language.ToString()).SemiBold().FontColor(palette.Accent);
            });
        });
    }

    /// <summary>
    /// Company name, address and optional contact line; each row has a fixed height with
    /// ScaleToFit, so long values shrink instead of wrapping. Unlike CompanyIdentity it never shows
    /// a VAT number.
    /// </summary>
    private static void TermsCompanyIdentity(
        IContainer container,
        CompanyProfile company,
        PdfColorPalette palette)
    {
        container.Column(col =>
        {
            col.Item().Height(16).ScaleToFit().Text(company.CompanyName).FontSize(14).Bold().FontColor(palette.Strong);
            col.Item().Height(9).ScaleToFit().Text($"{company.Street} {company.HouseNo} · {company.PostalCode} {company.City}").FontSize(7).FontColor(Colors.Grey.Darken3);
            var contact = ContactLine(company);
            if (!string.IsNullOrWhiteSpace(contact))
            {
                col.Item().Height(9).ScaleToFit().Text(contact).FontSize(7).FontColor(Colors.Grey.Darken3);
            }
        });
    }

    /// <summary>
    /// Content placed only above the first page's table. Layers lets the recipient address be
    /// positioned from company.RecipientAddressPosition over the header area, independent of the
    /// header's own flow.
    /// </summary>
    private void FirstPagePrefix(
        IContainer container,
        CompanyProfile company,
        Quote quote,
        string title,
        PdfColorPalette palette)
    {
        container.Column(col =>
        {
            col.Item().Height(PdfLayoutPolicy.FirstPageTopBlockHeight).Layers(layers =>
            {
                layers.PrimaryLayer().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).Element(c => Header(c, company, quote, title, palette));
                layers.Layer().Element(c => PdfLayoutPolicy.RecipientAddress(
                    c,
                    company.RecipientAddressPosition,
                    quote.Customer!));
            });
            // The intro appears only when title or notes have visible text; ShowEntire keeps it
            // from splitting across pages.
            if (!string.IsNullOrWhiteSpace(quote.Title) || !string.IsNullOrWhiteSpace(quote.Notes))
            {
                col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).ShowEntire().Element(c => IntroBlock(c, quote, palette));
            }
            // Fixed 18pt gap before the positions table.
            col.Item().Height(18);
        });
    }

    /// <summary>
    /// First-page header: logo and company identity on the left, title plus quote number, date and
    /// validity on the right.
    /// </summary>
    private void Header(IContainer container, CompanyProfile company, Quote quote, string title, PdfColorPalette palette)
    {
        container.Height(PdfLayoutPolicy.FirstPageHeaderHeight).BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingBottom(8).Row(row =>
        {
            row.RelativeItem().Row(brand =>
            {
                var logo = DecodeLogo(company);
                if (logo != null)
                {
                    brand.ConstantItem(PdfLayoutPolicy.LogoWidth).Height(PdfLayoutPolicy.LogoHeight).Image(logo).FitArea();
                    brand.RelativeItem().PaddingLeft(8).Element(c => CompanyIdentity(c, company, quote, palette));
                    return;
                }

                brand.RelativeItem().Element(c => CompanyIdentity(c, company, quote, palette));
            });

            row.ConstantItem(PdfLayoutPolicy.QuoteTitleWidth).AlignRight().ScaleToFit().Column(col =>
            {
                col.Item().Element(c => PdfLayoutPolicy.DocumentTitle(
                    c,
                    title,
                    PdfLayoutPolicy.QuoteTitleWidth,
                    maximumFontSize: PdfLayoutPolicy.DocumentTitleMaximumFontSize,
                    minimumFontSize: PdfLayoutPolicy.DocumentTitleMinimumFontSize,
                    color: palette.Strong));
                col.Item().PaddingTop(3).AlignRight()
                    .Background(palette.SoftBackground).PaddingHorizontal(10).PaddingVertical(3)
                    .Text(_texts.T(quote.Language, "QuoteNo") + " " + quote.QuoteNo).SemiBold().FontColor(palette.Accent);
                // Dates use the fixed dd.MM.yyyy pattern whatever the customer language.
                col.Item().PaddingTop(3).AlignRight().Text($"{_texts.T(quote.Language, "Date")}: {quote.QuoteDate:dd.MM.yyyy}").FontSize(8);
                col.Item().AlignRight().Text($"{_texts.T(quote.Language, "ValidUntil")}: {quote.ValidUntil:dd.MM.yyyy}").FontSize(8);
            });
        });
    }

    /// <summary>
    /// Adds a VAT number row only when the quote applies VAT and the company has a non-blank
    /// number.
    /// </summary>
    private void CompanyIdentity(IContainer container, CompanyProfile company, Quote quote, PdfColorPalette palette)
    {
        container.Column(col =>
        {
            col.Item().Height(16).ScaleToFit().Text(company.CompanyName).FontSize(14).Bold().FontColor(palette.Strong);
            col.Item().Height(9).ScaleToFit().Text($"{company.Street} {company.HouseNo} · {company.PostalCode} {company.City}").FontSize(7).FontColor(Colors.Grey.Darken3);
            var contact = ContactLine(company);
            if (!string.IsNullOrWhiteSpace(contact))
            {
                col.Item().Height(9).ScaleToFit().Text(contact).FontSize(7).FontColor(Colors.Grey.Darken3);
            }
            if (quote.VatApplied && !string.IsNullOrWhiteSpace(company.VatNumber))
            {
                col.Item().Height(9).ScaleToFit().Text(_texts.T(quote.Language, "Vat") + ": " + company.VatNumber).FontSize(7).FontColor(Colors.Grey.Darken3);
            }
        });
    }

    /// <summary>
    /// Returns null for a blank or undecodable logo. A decode error is logged rather than thrown,
    /// so a bad logo drops the image without aborting the PDF.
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
            AppLog.Error(ex, nameof(DecodeLogo));
            return null;
        }
    }

    /// <summary>
    /// Renders the quote title and notes, each only when non-blank, on the palette background.
    /// </summary>
    private void IntroBlock(IContainer container, Quote quote, PdfColorPalette palette)
    {
        container.Background(palette.Background).Padding(12).Column(intro =>
        {
            if (!string.IsNullOrWhiteSpace(quote.Title))
            {
                intro.Item().Text(quote.Title).Bold().FontSize(11).FontColor(palette.Strong);
            }

            if (!string.IsNullOrWhiteSpace(quote.Notes))
            {
                intro.Item().PaddingTop(4).Text(quote.Notes).FontColor(Colors.Grey.Darken3);
            }
        });
    }

    /// <summary>
    /// Header cells must match PositionColumns one to one: with VAT there are seven columns,
    /// without it six, and the VAT header is skipped in the same case as its column.
    /// </summary>
    private void PositionHeader(
        IContainer container,
        CustomerLanguage lang,
        bool isVatLiable,
        PdfColorPalette palette)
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
    /// Each row is its own single-row table with the same column definitions as the header, so
    /// columns line up across rows and across pages.
    /// </summary>
    private void PositionRow(
        IContainer container,
        Quote quote,
        PdfPositionPart<QuoteLine> part,
        bool isVatLiable,
        PdfColorPalette palette)
    {
        var lang = quote.Language;
        var line = part.Line;

        // A continuation part carries only further description text, so every other cell is left
        // blank and the row reads as the tail of the previous line.
        if (part.IsContinuation)
        {
            container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).Table(table =>
            {
                PositionColumns(table, isVatLiable);
                BodyCell(table.Cell(), string.Empty);
                table.Cell().PreventPageBreak().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                    .Padding(5).Element(description => RichTextPdfRenderer.Render(
                        description, part.Description, 8f, Colors.Grey.Darken2));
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
            // PreventPageBreak keeps a cell on one page; long descriptions are already split into
            // parts by PdfPositionParts.Expand, so each part is small enough to move whole.
            var descriptionCell = table.Cell().PreventPageBreak().BorderBottom(0.5f)
                .BorderColor(Colors.Grey.Lighten3).Padding(5);
            descriptionCell.Column(c =>
            {
                c.Item().Text(line.Text).SemiBold();
                if (!string.IsNullOrWhiteSpace(part.Description))
                {
                    c.Item().PaddingTop(2).Element(description => RichTextPdfRenderer.Render(
                        description, part.Description, 8, Colors.Grey.Darken2));
                }

                // An amount discount wins when the mode is Amount and the value is positive;
                // otherwise any positive percent is shown whatever the mode. With "0.##" a percent
                // of 12.50 prints as 12.5% and 10.00 as 10%.
                if (line.DiscountMode == DiscountType.Amount && line.DiscountAmount > 0)
                {
                    c.Item().PaddingTop(2).Text(_texts.T(lang, "Discount") + ": " + Money(line.DiscountAmount, quote.Currency)).FontSize(8).FontColor(palette.Accent);
                }
                else if (line.DiscountPercent > 0)
                {
                    c.Item().PaddingTop(2).Text($"{_texts.T(lang, "Discount")}: {line.DiscountPercent:0.##}%").FontSize(8).FontColor(palette.Accent);
                }
            });
            // Document discount rows show only position, description and total; quantity, unit,
            // unit price and VAT rate stay blank.
            var isDocumentDiscountRow = line.LineType == DocumentLineType.DocumentDiscount;
            BodyCell(table.Cell(), isDocumentDiscountRow ? string.Empty : line.Quantity.ToString("0.##"), true);
            UnitCell(table.Cell(), isDocumentDiscountRow ? string.Empty : line.Unit);
            BodyCell(table.Cell(), isDocumentDiscountRow ? string.Empty : Money(line.UnitPrice, quote.Currency), true);
            if (isVatLiable)
            {
                BodyCell(table.Cell(), isDocumentDiscountRow ? string.Empty : $"{line.VatRate:0.##}%", true);
            }

            // The Total column always shows LineGross, also when the VAT column is hidden.
            BodyCell(table.Cell(), Money(line.LineGross, quote.Currency), true);
        });
    }

    /// <summary>
    /// Shared by the header and every row so all tables line up. Widths are 32 for position, 55 for
    /// quantity and an optional 54 for VAT, with unit, unit price and total widths coming from
    /// PdfLayoutPolicy; the description takes the remaining width at relative weight 4.
    /// </summary>
    private static void PositionColumns(TableDescriptor table, bool isVatLiable)
    {
        table.ColumnsDefinition(cols =>
        {
            cols.ConstantColumn(32);
            cols.RelativeColumn(4);
            cols.ConstantColumn(55);
            cols.ConstantColumn(PdfLayoutPolicy.PositionUnitColumnWidth);
            cols.ConstantColumn(PdfLayoutPolicy.PositionUnitPriceColumnWidth);
            if (isVatLiable)
            {
                cols.ConstantColumn(54);
            }

            cols.ConstantColumn(PdfLayoutPolicy.PositionTotalAmountColumnWidth);
        });
    }

    /// <summary>
    /// Right-aligned 315pt summary. With a positive document discount it shows lines subtotal, the
    /// discount with a minus sign and the net after discount; otherwise a single subtotal row.
    /// </summary>
    private void Summary(
        IContainer container,
        Quote quote,
        bool isVatLiable,
        PdfColorPalette palette)
    {
        var lang = quote.Language;
        container.AlignRight().Width(315).Column(col =>
        {
            if (quote.DocumentDiscountApplied > 0)
            {
                col.Item().Element(c => SumRow(c, _texts.T(lang, "SubtotalBeforeDiscount"), Money(quote.LinesSubtotalNet, quote.Currency), palette));
                col.Item().Element(c => SumRow(c, _texts.T(lang, "DocumentDiscounts"), $"- {Money(quote.DocumentDiscountApplied, quote.Currency)}", palette));
                col.Item().Element(c => SumRow(c, _texts.T(lang, "NetAfterDiscount"), Money(quote.SubtotalNet, quote.Currency), palette));
            }
            else
            {
                col.Item().Element(c => SumRow(c, _texts.T(lang, "Subtotal"), Money(quote.SubtotalNet, quote.Currency), palette));
            }

            if (isVatLiable)
            {
                col.Item().Element(c => SumRow(c, _texts.T(lang, "Vat"), Money(quote.VatAmount, quote.Currency), palette));
            }

            // The bold total is TotalGross, which Recalculate sets to SubtotalNet plus VatAmount;
            // for example 900 net and 171 VAT give 1071.
            col.Item().PaddingTop(4).Background(palette.Background).BorderTop(1).BorderColor(Colors.Grey.Lighten2)
                .PaddingVertical(8).PaddingLeft(8).PaddingRight(5).Row(row =>
                {
                    row.RelativeItem().Text(_texts.T(lang, "Total")).Bold().FontSize(12).FontColor(palette.Strong);
                    row.ConstantItem(PdfLayoutPolicy.SummaryAmountColumnWidth).AlignRight().Text(Money(quote.TotalGross, quote.Currency)).Bold().FontSize(12).FontColor(palette.Strong);
                });
        });
    }

    /// <summary>
    /// ShowEntire keeps the whole summary on one page instead of splitting it.
    /// </summary>
    private void ClosingSummary(IContainer container, Quote quote, PdfColorPalette palette)
    {
        container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).PaddingTop(10).ShowEntire().Element(c =>
            Summary(c, quote, quote.VatApplied, palette));
    }

    /// <summary>
    /// Validity box with the valid-until date, issuer name and city, and a sentence ending in the
    /// same date.
    /// </summary>
    private void ValidityBlock(
        IContainer container,
        CompanyProfile company,
        Quote quote,
        PdfColorPalette palette)
    {
        var lang = quote.Language;
        container.BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(12).Column(col =>
        {
            col.Item().Background(Colors.Grey.Lighten5).Padding(12).Column(info =>
            {
                SectionTitle(info, L(lang, "QuoteInformation"), palette);
                InfoLine(info, _texts.T(lang, "ValidUntil"), quote.ValidUntil.ToString("dd.MM.yyyy"));
                InfoLine(info, L(lang, "Issuer"), company.CompanyName + ", " + company.City);
                info.Item().PaddingTop(6).Text($"{_texts.T(lang, "QuoteValidityText")} {quote.ValidUntil:dd.MM.yyyy}.").FontColor(Colors.Grey.Darken3);
            });
        });
    }

    /// <summary>
    /// Returns null when there is no repository, when IncludeInQuotePdf is off, or when ContentDe
    /// has no visible text; that field gates the appendix for every language. Once past the gate,
    /// it throws if the requested language has no visible text, so the quote is not produced
    /// without its terms.
    /// </summary>
    internal string? ResolveTermsContent(CustomerLanguage language)
    {
        if (_termsRepository == null)
        {
            return null;
        }

        var terms = _termsRepository.Get();
        if (!terms.IncludeInQuotePdf || string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(terms.ContentDe)))
        {
            return null;
        }

        var content = terms.GetContent(language);
        if (string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(content)))
        {
            throw new InvalidOperationException(AppText.Format("TermsPdfMissingLanguage", language.ToString()));
        }

        return content;
    }

    /// <summary>
    /// Adds the appendix page section. Only the first group gets the section heading, and the
    /// footer names both the terms and the quote number.
    /// </summary>
    private void ComposeTermsAppendix(
        IDocumentContainer document,
        CompanyProfile company,
        Quote quote,
        PdfColorPalette palette,
        string termsContent)
    {
        var groups = BuildTermsGroups(termsContent);

        document.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(0);
            page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));
            page.Content().PaddingTop(PdfLayoutPolicy.PageTopMargin).Column(column =>
            {
                for (var i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    var includeHeading = i == 0;
                    column.Item().Element(container => RenderTermsGroup(
                        container, quote.Language, group, includeHeading, palette));
                }
            });
            page.Footer().Element(c => PdfLayoutPolicy.PageFooterWithMargins(
                c,
                company,
                $"{L(quote.Language, "TermsAndConditions")} · {_texts.T(quote.Language, "QuoteNo")} {quote.QuoteNo}"));
        });
    }

    /// <summary>
    /// Pairs each clause heading with the following chunk when that chunk is not a heading, so both
    /// render inside one ShowEntire block and a heading is not left alone at a page bottom. Chunks
    /// H1, P, P2, H2, H3, B become [H1,P], [P2], [H2], [H3,B]. A trailing heading stays single.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<QuoteTermsPdfChunk>> BuildTermsGroups(string value)
    {
        var chunks = BuildTermsChunks(value);
        var groups = new List<IReadOnlyList<QuoteTermsPdfChunk>>();
        for (var i = 0; i < chunks.Count; i++)
        {
            var chunk = chunks[i];
            if (chunk.Role == QuoteTermsPdfRole.ClauseHeading && i + 1 < chunks.Count && chunks[i + 1].Role != QuoteTermsPdfRole.ClauseHeading)
            {
                groups.Add(new[] { chunk, chunks[i + 1] });
                // Skips the chunk just paired with the heading.
                i++;
            }
            else
            {
                groups.Add(new[] { chunk });
            }
        }

        return groups;
    }

    /// <summary>
    /// Maps rich text into styled blocks. Headings stay whole, while other blocks are split by
    /// SplitRunsForPaging into page-sized pieces, and only the first piece keeps the block's prefix
    /// and is marked as block start.
    /// </summary>
    private static IReadOnlyList<QuoteTermsPdfChunk> BuildTermsChunks(string value)
    {
        // Must equal the body size in RenderTermsChunkContent so the splitting measures text at
        // the size it is drawn.
        const float bodyFontSize = 8.25f;
        var chunks = new List<QuoteTermsPdfChunk>();
        foreach (var block in QuoteTermsPdfStyleMapper.Map(value))
        {
            if (block.Role == QuoteTermsPdfRole.ClauseHeading)
            {
                chunks.Add(new QuoteTermsPdfChunk(block.Role, block.Runs, block.Prefix, true));
                continue;
            }

            var pages = RichTextPdfRenderer.SplitRunsForPaging(block.Runs, bodyFontSize);
            for (var i = 0; i < pages.Count; i++)
            {
                chunks.Add(new QuoteTermsPdfChunk(
                    block.Role,
                    pages[i],
                    i == 0 ? block.Prefix : string.Empty,
                    i == 0));
            }
        }

        return chunks;
    }

    /// <summary>
    /// Each group is wrapped in ShowEntire so it moves to the next page as a unit. Top spacing is
    /// 18 for the first appendix group, 8 before a heading, 4 before a new block and 1.5 before a
    /// continuation piece, so split paragraphs read as one.
    /// </summary>
    private void RenderTermsGroup(
        IContainer container,
        CustomerLanguage language,
        IReadOnlyList<QuoteTermsPdfChunk> chunks,
        bool includeHeading,
        PdfColorPalette palette)
    {
        // An empty group renders nothing; the spacing logic below reads chunks[0].
        if (chunks.Count == 0)
        {
            return;
        }

        var startSpacing = includeHeading
            ? 18f
            : chunks[0].Role == QuoteTermsPdfRole.ClauseHeading ? 8f
            : chunks[0].IsBlockStart ? 4f
            : 1.5f;
        container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).PaddingTop(startSpacing).ShowEntire().Column(column =>
        {
            if (includeHeading)
            {
                column.Item().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(12)
                    .Column(header =>
                        SectionTitle(header, L(language, "TermsAppendix"), palette));
            }

            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                IContainer cell = column.Item();
                if (i > 0)
                {
                    // Inside a group a heading gets 8pt above it and body chunks 3pt; as groups
                    // are built, a second chunk is the body after a heading.
                    cell = cell.PaddingTop(chunk.Role == QuoteTermsPdfRole.ClauseHeading ? 8 : 3);
                }

                cell.Element(content => RenderTermsChunkContent(content, chunk, palette));
            }
        });
    }

    /// <summary>
    /// Three layouts. Headings get their prefix as a leading bold run plus a space, a font size 1pt
    /// larger and forced bold. Paragraphs render their runs directly. Any other role puts the
    /// prefix in a fixed column, 14 wide for Bullet and 24 otherwise, beside the body.
    /// </summary>
    private static void RenderTermsChunkContent(
        IContainer container, QuoteTermsPdfChunk chunk, PdfColorPalette palette)
    {
        const float bodyFontSize = 8.25f;
        const float bodyLineHeight = 1.2f;
        if (chunk.Role == QuoteTermsPdfRole.ClauseHeading)
        {
            IReadOnlyList<RichTextRun> headingRuns = string.IsNullOrEmpty(chunk.Prefix)
                ? chunk.Runs
                : new[] { new RichTextRun(chunk.Prefix + " ", Bold: true, Italic: false, Underline: false) }
                    .Concat(chunk.Runs).ToArray();
            const float headingFontSize = bodyFontSize + 1f;
            const float headingLineHeight = 1.12f;
            container.PaddingBottom(1.5f).Element(content => RichTextPdfRenderer.RenderRuns(
                content, headingRuns, headingFontSize, palette.Strong, headingLineHeight, forceBold: true));
            return;
        }
        if (chunk.Role == QuoteTermsPdfRole.Paragraph)
        {
            RichTextPdfRenderer.RenderRuns(
                container, chunk.Runs, bodyFontSize, Colors.Grey.Darken3, bodyLineHeight);
            return;
        }

        // Continuation pieces have an empty prefix, so the prefix column stays blank and their
        // text stays aligned with the first piece.
        container.Row(row =>
        {
            row.ConstantItem(chunk.Role == QuoteTermsPdfRole.Bullet ? 14 : 24)
                .PaddingTop(0.5f).Text(chunk.Prefix).SemiBold().FontSize(bodyFontSize)
                .FontColor(palette.Accent);
            row.RelativeItem().Element(content => RichTextPdfRenderer.RenderRuns(
                content, chunk.Runs, bodyFontSize, Colors.Grey.Darken3, bodyLineHeight));
        });
    }

    /// <summary>
    /// Adds the top padding and side margins around the acceptance block that closes the quote
    /// pages.
    /// </summary>
    private void QuoteTrailingBlock(
        IContainer container,
        CompanyProfile company,
        Quote quote,
        PdfColorPalette palette,
        bool includesTerms) =>
        container.PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin).PaddingTop(18).Element(c =>
            FinalAcceptanceBlock(c, company, quote, palette, includesTerms));

    /// <summary>
    /// ShowEntire keeps validity, signatures and thank-you note together on one page.
    /// </summary>
    private void FinalAcceptanceBlock(
        IContainer container,
        CompanyProfile company,
        Quote quote,
        PdfColorPalette palette,
        bool includesTerms)
    {
        container.ShowEntire().Column(col =>
        {
            col.Item().Element(c => ValidityBlock(c, company, quote, palette));
            col.Item().PaddingTop(16).Element(c => SignatureBlock(c, company, quote, palette, includesTerms));
            col.Item().PaddingTop(16).Element(c => FooterNote(c, company, quote));
        });
    }

    /// <summary>
    /// The customer signer prefers ContactPerson and falls back to Name. The issuer label is the
    /// trimmed company name or the localized "Issuer". The issuer signer is the trimmed contact
    /// person, or empty, in which case SignatureParty omits the name line.
    /// </summary>
    private void SignatureBlock(
        IContainer container,
        CompanyProfile company,
        Quote quote,
        PdfColorPalette palette,
        bool includesTerms)
    {
        var lang = quote.Language;
        var customer = quote.Customer!;
        var customerSigner = !string.IsNullOrWhiteSpace(customer.ContactPerson)
            ? customer.ContactPerson
            : customer.Name;
        var issuerLabel = !string.IsNullOrWhiteSpace(company.CompanyName)
            ? company.CompanyName.Trim()
            : L(lang, "Issuer");
        var issuerSigner = !string.IsNullOrWhiteSpace(company.ContactPerson)
            ? company.ContactPerson.Trim()
            : string.Empty;

        container.BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(12).Column(col =>
        {
            SectionTitle(col, L(lang, "QuoteAcceptance"), palette);
            // The acceptance note about included terms appears only when an appendix is part of
            // the same document.
            if (includesTerms)
            {
                col.Item().PaddingBottom(7).Text(L(lang, "QuoteAcceptanceIncludesTerms"))
                    .FontSize(8).FontColor(Colors.Grey.Darken3);
            }
            col.Item().PaddingTop(5).Row(row =>
            {
                row.RelativeItem().Element(c => SignatureParty(
                    c,
                    L(lang, "CustomerSignature"),
                    customerSigner,
                    _texts.T(lang, "Date"),
                    L(lang, "Signature"),
                    palette));
                // An 18pt gutter separates the customer box from the issuer box.
                row.ConstantItem(18);
                row.RelativeItem().Element(c => SignatureParty(
                    c,
                    issuerLabel,
                    issuerSigner,
                    _texts.T(lang, "Date"),
                    L(lang, "Signature"),
                    palette));
            });
        });
    }

    /// <summary>
    /// One signing box: the party label, an optional signer name, then underlined blanks for the
    /// date, 82pt wide, and for the signature in the remaining width.
    /// </summary>
    private static void SignatureParty(
        IContainer container,
        string partyLabel,
        string signerName,
        string dateLabel,
        string signatureLabel,
        PdfColorPalette palette)
    {
        container.Background(Colors.Grey.Lighten5).Padding(11).Column(col =>
        {
            col.Item().Text(partyLabel).SemiBold().FontColor(palette.Strong);
            if (!string.IsNullOrWhiteSpace(signerName))
            {
                col.Item().PaddingTop(2).Text(signerName).FontSize(8).FontColor(Colors.Grey.Darken2);
            }

            col.Item().PaddingTop(16).Row(row =>
            {
                row.ConstantItem(82).Column(date =>
                {
                    date.Item().Height(22).BorderBottom(0.8f).BorderColor(Colors.Grey.Darken1);
                    date.Item().PaddingTop(3).Text(dateLabel).FontSize(7).FontColor(Colors.Grey.Darken2);
                });
                row.ConstantItem(12);
                row.RelativeItem().Column(signature =>
                {
                    signature.Item().Height(22).BorderBottom(0.8f)
                        .BorderColor(Colors.Grey.Darken1);
                    signature.Item().PaddingTop(3).Text(signatureLabel)
                        .FontSize(7).FontColor(Colors.Grey.Darken2);
                });
            });
        });
    }

    private void FooterNote(IContainer container, CompanyProfile company, Quote quote)
    {
        var lang = quote.Language;
        container.BorderTop(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingTop(9).AlignCenter().Column(col =>
        {
            col.Item().Text(_texts.T(lang, "QuoteThankYou")).FontSize(7).FontColor(Colors.Grey.Darken2);
            // The contact line is added only when at least one of phone, email or website is
            // non-blank, the same fields ContactLine joins, so it never prints an empty line.
            if (!string.IsNullOrWhiteSpace(company.Website) || !string.IsNullOrWhiteSpace(company.Email) || !string.IsNullOrWhiteSpace(company.Phone))
            {
                col.Item().Text(ContactLine(company)).FontSize(7).FontColor(Colors.Grey.Darken2);
            }
        });
    }

    /// <summary>
    /// Upper-cases the title with invariant culture; the second, empty item only adds a 5pt gap
    /// below it.
    /// </summary>
    private static void SectionTitle(ColumnDescriptor col, string title, PdfColorPalette palette)
    {
        col.Item().Text(title.ToUpperInvariant()).SemiBold().FontSize(8).FontColor(palette.Accent);
        col.Item().PaddingBottom(5);
    }

    /// <summary>
    /// Table header cell; right is used for numeric columns so headers align with their values.
    /// </summary>
    private static void HeaderCell(IContainer cell, string text, PdfColorPalette palette, bool right = false)
    {
        var inner = cell.Background(Colors.Grey.Lighten5).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(6);
        if (right)
        {
            inner.AlignRight().Text(text).SemiBold().FontColor(palette.Strong);
            return;
        }

        inner.Text(text).SemiBold().FontColor(palette.Strong);
    }

    /// <summary>
    /// Body cell with a thin bottom rule. PreventPageBreak keeps its content from splitting across
    /// pages.
    /// </summary>
    private static void BodyCell(IContainer cell, string text, bool right = false)
    {
        var inner = cell.PreventPageBreak().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5);
        if (right)
        {
            inner.AlignRight().Text(text);
            return;
        }

        inner.Text(text);
    }

    /// <summary>
    /// Same border and padding as BodyCell, but the unit text layout comes from
    /// PdfLayoutPolicy.PositionUnitCell.
    /// </summary>
    private static void UnitCell(IContainer cell, string text) =>
        PdfLayoutPolicy.PositionUnitCell(
            cell.PreventPageBreak().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(5),
            text);

    /// <summary>
    /// The value column shares SummaryAmountColumnWidth with the total row, so all amounts end on
    /// the same right edge.
    /// </summary>
    private static void SumRow(IContainer container, string label, string value, PdfColorPalette palette)
    {
        container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).PaddingLeft(8).PaddingRight(5).Row(row =>
        {
            row.RelativeItem().Text(label);
            row.ConstantItem(PdfLayoutPolicy.SummaryAmountColumnWidth).AlignRight().Text(value).SemiBold();
        });
    }

    private static void InfoLine(ColumnDescriptor col, string label, string value)
    {
        // Skips the whole line when the value is blank.
        if (string.IsNullOrWhiteSpace(value)) return;
        col.Item().PaddingTop(3).Text(text =>
        {
            text.Span(label + ": ").SemiBold();
            text.Span(value);
        });
    }

    private string L(CustomerLanguage language, string key) => _texts.T(language, key);

    /// <summary>
    /// Delegates line and subtotal calculation to DocumentLineCalculationService, then sets
    /// TotalGross from SubtotalNet plus VatAmount.
    /// </summary>
    private static void Recalculate(Quote quote, bool isVatLiable)
    {
        DocumentLineCalculationService.Recalculate(quote, isVatLiable);
        quote.TotalGross = quote.SubtotalNet + quote.VatAmount;
    }

    private static string Money(decimal value, string currency) => PdfLayoutPolicy.FormatMoney(value, currency);

    /// <summary>
    /// Joins phone, email and website in that order, dropping blank ones. With only email and
    /// website set, the result is those two joined by " | ". With all three blank, it is empty.
    /// </summary>
    private static string ContactLine(CompanyProfile company)
    {
        var parts = new[] { company.Phone, company.Email, company.Website }.Where(x => !string.IsNullOrWhiteSpace(x));
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// IsBlockStart is true for headings and for the first piece of each split block;
    /// RenderTermsGroup uses it to choose the top spacing.
    /// </summary>
    private sealed record QuoteTermsPdfChunk(
        QuoteTermsPdfRole Role,
        IReadOnlyList<RichTextRun> Runs,
        string Prefix,
        bool IsBlockStart);
}
