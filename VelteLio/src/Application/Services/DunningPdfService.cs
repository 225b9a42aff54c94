/*
 * Produces a dunning letter as a two-page A4 PDF, in two stages. CreateSnapshot captures company
 * and customer data, the amounts, localized labels and text, and a rendered Swiss QR bill SVG in a
 * DunningDocumentSnapshot. Generate renders such a snapshot. Rendering reads only snapshot values,
 * rebuilding the CompanyProfile and Customer the layout helpers need from the snapshot, not from
 * live records. RendererVersion selects the title font-size bounds, and new snapshots are always
 * stamped version 2. Page one holds the header, recipient address, body and amount summary; page
 * two holds the QR bill.
 */
using VelteLio.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Codecrete.SwissQRBill.Generator;

namespace VelteLio.Application.Services;

public sealed class DunningPdfService
{
    /// <summary>
    /// Supplies per-language labels. Only the instance methods that build snapshot text or the QR
    /// message use it; the rendering path is static and never touches it.
    /// </summary>
    private readonly LocalizationService _localization;

    /// <summary>
    /// Callers may omit the service; a fresh LocalizationService is created in that case.
    /// </summary>
    public DunningPdfService(LocalizationService? localization = null) => _localization = localization ?? new();

    /// <summary>
    /// Throws when the invoice has no customer. The amount due is the candidate's open amount plus
    /// the rule fee. For example, 250.00 open plus a 20.00 fee gives 270.00. That figure appears in
    /// the summary and also becomes the QR bill amount.
    /// </summary>
    public DunningDocumentSnapshot CreateSnapshot(CompanyProfile company, Invoice invoice, DunningCandidate candidate, DateOnly reminderDate, string? pdfFileName = null)
    {
        var customer = invoice.Customer ?? throw new InvalidOperationException(AppText.T("ErrorDunningCustomerMissing"));
        var totalDue = candidate.OpenAmount + candidate.Rule.Fee;
        // Working copy of the invoice whose TotalGross and DueDate are replaced by the reminder
        // total and the new deadline. Validation and QR generation therefore check and encode the
        // amount now owed, not the original invoice total. The caller's invoice is left unchanged.
        var paymentInvoice = new Invoice
        {
            InvoiceNo = invoice.InvoiceNo,
            Customer = customer,
            CustomerId = invoice.CustomerId,
            Language = invoice.Language,
            Currency = invoice.Currency,
            PaymentReference = invoice.PaymentReference,
            PaymentReferenceType = invoice.PaymentReferenceType,
            PaymentAccountIbanSnapshot = invoice.PaymentAccountIbanSnapshot,
            TotalGross = totalDue,
            DueDate = candidate.PaymentDeadline
        };
        // Runs before any snapshot data is assembled and checks the adjusted copy, so the
        // fee-inclusive amount is what gets validated.
        SwissQrBillInputValidator.ValidateInvoiceForQrBill(company, paymentInvoice);
        // All display strings, including formatted money, labels, the payment request and the
        // closing, are resolved here in the invoice language. A stored snapshot thus renders
        // without the localization service. The paid amount is shown with a leading "- ".
        // PdfFileName is empty when none is passed. QrMessage keeps the untruncated message. The
        // QR bill itself appends any legacy reference and cuts the message to 140 characters.
        return new DunningDocumentSnapshot
        {
            RendererVersion = 2,
            PdfFileName = pdfFileName ?? string.Empty,
            Company = new DunningCompanySnapshot
            {
                CompanyName = company.CompanyName, ContactPerson = company.ContactPerson,
                Street = company.Street, HouseNo = company.HouseNo, PostalCode = company.PostalCode,
                City = company.City, CountryCode = company.CountryCode, Website = company.Website,
                Phone = company.Phone, Email = company.Email, LogoBase64 = company.LogoBase64,
                LogoMimeType = company.LogoMimeType, Iban = company.Iban, QrIban = company.QrIban,
                RecipientAddressPosition = company.RecipientAddressPosition,
                PdfAccentColor = company.PdfAccentColor
            },
            Customer = new DunningCustomerSnapshot
            {
                Name = customer.Name, ContactPerson = customer.ContactPerson, Street = customer.Street,
                HouseNo = customer.HouseNo, PostalCode = customer.PostalCode, City = customer.City,
                CountryCode = customer.CountryCode
            },
            InvoiceNo = invoice.InvoiceNo,
            Language = invoice.Language,
            Currency = invoice.Currency,
            PaymentReference = invoice.PaymentReference,
            InvoiceAmount = invoice.TotalGross,
            PaidAmount = invoice.PaidAmount,
            OpenAmountBeforeFee = candidate.OpenAmount,
            Fee = candidate.Rule.Fee,
            TotalDue = totalDue,
            Level = candidate.Rule.Level,
            ReminderDate = reminderDate,
            PaymentDeadline = candidate.PaymentDeadline,
            Title = LevelTitle(invoice.Language, candidate.Rule.Level, candidate.Rule.Name),
            Body = candidate.Rule.Body(invoice.Language),
            Text = new DunningLocalizedSnapshotText
            {
                InvoiceLabel = _localization.T(invoice.Language, "Invoice"),
                BalanceLabel = _localization.T(invoice.Language, "DunningBalance"),
                PaidAmountLabel = _localization.T(invoice.Language, "DunningPaidAmount"),
                OpenAmountLabel = _localization.T(invoice.Language, "DunningOpenAmount"),
                FeeLabel = _localization.T(invoice.Language, "DunningLevelFee"),
                NewAmountDueLabel = _localization.T(invoice.Language, "DunningNewAmountDue"),
                BalanceValue = Money(invoice.TotalGross, invoice.Currency),
                PaidAmountValue = "- " + Money(invoice.PaidAmount, invoice.Currency),
                OpenAmountValue = Money(candidate.OpenAmount, invoice.Currency),
                FeeValue = Money(candidate.Rule.Fee, invoice.Currency),
                TotalDueValue = Money(totalDue, invoice.Currency),
                PaymentRequest = PaymentRequest(invoice.Language, candidate.PaymentDeadline),
                Closing = _localization.T(invoice.Language, "DunningClosing"),
                QrMessage = $"{_localization.T(invoice.Language, "DunningQrMessage")} {invoice.InvoiceNo} / {customer.Name}"
            },
            QrSvg = GenerateQrSvg(company, paymentInvoice)
        };
    }

    /// <summary>
    /// The reminder date is derived by moving back PaymentTermDays from the payment deadline. A
    /// deadline of 30 June with a 10-day term gives 20 June. The output file name, without its
    /// directory, is recorded in the snapshot.
    /// </summary>
    public void Generate(CompanyProfile company, Invoice invoice, DunningCandidate candidate, string outputPath)
    {
        var reminderDate = candidate.PaymentDeadline.AddDays(-candidate.Rule.PaymentTermDays);
        Generate(CreateSnapshot(company, invoice, candidate, reminderDate, Path.GetFileName(outputPath)), outputPath);
    }

    /// <summary>
    /// Dispatches on the version stored in the snapshot. Any version other than 1 or 2 throws with
    /// a localized message naming that version.
    /// </summary>
    public void Generate(DunningDocumentSnapshot snapshot, string outputPath)
    {
        switch (snapshot.RendererVersion)
        {
            case 1:
                GenerateV1(snapshot, outputPath);
                return;
            case 2:
                GenerateV2(snapshot, outputPath);
                return;
            default:
                throw new InvalidOperationException(AppText.Format("ErrorDunningSnapshotRendererUnsupported", snapshot.RendererVersion));
        }
    }

    /// <summary>
    /// Version 1 lets the title shrink from 22 down to 13 points.
    /// </summary>
    private static void GenerateV1(DunningDocumentSnapshot snapshot, string outputPath)
        => GenerateDocument(snapshot, outputPath, 22f, 13f);

    /// <summary>
    /// Version 2 uses smaller title bounds of 11 down to 6.5 points. These apply to every snapshot
    /// created by CreateSnapshot.
    /// </summary>
    private static void GenerateV2(DunningDocumentSnapshot snapshot, string outputPath)
        => GenerateDocument(snapshot, outputPath, 11f, 6.5f);

    private static void GenerateDocument(
        DunningDocumentSnapshot snapshot,
        string outputPath,
        float titleMaximumFontSize,
        float titleMinimumFontSize)
    {
        AppLog.Info($"Dunning PDF generation started from immutable snapshot. Invoice={snapshot.InvoiceNo}, Level={(int)snapshot.Level}, OutputFile={Path.GetFileName(outputPath)}");
        // Turns the snapshot records back into domain objects so the shared PdfLayoutPolicy
        // helpers can consume them. The customer takes the snapshot's language.
        var company = ToCompanyProfile(snapshot.Company);
        var customer = ToCustomer(snapshot.Customer, snapshot.Language);
        var palette = PdfColorPaletteFactory.Create(company.PdfAccentColor);
        var directory = Path.GetDirectoryName(outputPath);
        // A bare file name has an empty directory part and is skipped. CreateDirectory does
        // nothing when the folder already exists.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // The page margin is zero because horizontal and top spacing are applied per
                // element through PdfLayoutPolicy paddings.
                page.Size(PageSizes.A4); page.Margin(0);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));
                page.Content().PaddingTop(PdfLayoutPolicy.PageTopMargin)
                    .Column(col =>
                {
                    // A fixed-height block whose layers overlay the header and the recipient
                    // address. The address is positioned by RecipientAddressPosition independently
                    // of the header flow.
                    col.Item().Height(PdfLayoutPolicy.FirstPageTopBlockHeight)
                        .Layers(layers =>
                        {
                            layers.PrimaryLayer().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin)
                            .Element(c => Header(
                                c,
                                company,
                                snapshot.Title,
                                snapshot.InvoiceNo,
                                snapshot.ReminderDate,
                                snapshot.Text.InvoiceLabel,
                                palette,
                                titleMaximumFontSize,
                                titleMinimumFontSize));
                            layers.Layer().Element(c => PdfLayoutPolicy
                                .RecipientAddress(
                                    c,
                                    company.RecipientAddressPosition,
                                    customer));
                        });
                    // The body section is omitted entirely when the rule text is blank.
                    if (!string.IsNullOrWhiteSpace(snapshot.Body))
                        col.Item()
                            .PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin)
                            .Element(c => DunningBody(c, snapshot.Body));
                    // If less than the minimum final-block height remains on the page, the block
                    // starts on a new page. ShowEntire inside FinalDunningBlock then keeps it in
                    // one piece.
                    col.Item().PaddingHorizontal(PdfLayoutPolicy.PageHorizontalMargin)
                        .PaddingTop(18)
                        .EnsureSpace(PdfLayoutPolicy.DunningFinalBlockMinimumHeight)
                        .Element(c => FinalDunningBlock(
                            c,
                            company,
                            snapshot,
                            palette));
                });
                // The footer belongs to the letter page definition only. The QR bill page gets no
                // footer.
                page.Footer().Element(c => PdfLayoutPolicy
                    .PageFooterWithMargins(c, company));
            });
            // Separate page for the QR bill, with a 9-point default text style.
            container.Page(page =>
            {
                page.Size(PageSizes.A4); page.Margin(0);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));
                page.Content().Element(c => QrBillPage(c, snapshot.QrSvg));
            });
        });
        // The completion log below runs only if writing returns without throwing.
        PdfFileWriter.GeneratePdfAtomically(document, outputPath);
        AppLog.Info($"Dunning PDF generated from immutable snapshot. Invoice={snapshot.InvoiceNo}, Level={(int)snapshot.Level}, OutputFile={Path.GetFileName(outputPath)}");
    }

    /// <summary>
    /// The left side holds the brand area, with a logo when one decodes plus the company identity.
    /// The right side is a fixed-width column with the title, the invoice label and number, and the
    /// reminder date as dd.MM.yyyy. The font-size bounds are handed to DocumentTitle for fitting
    /// the title into DunningTitleWidth.
    /// </summary>
    private static void Header(
        IContainer container,
        CompanyProfile company,
        string title,
        string invoiceNo,
        DateOnly reminderDate,
        string invoiceLabel,
        PdfColorPalette palette,
        float titleMaximumFontSize,
        float titleMinimumFontSize)
    {
        container.Height(PdfLayoutPolicy.FirstPageHeaderHeight)
            .BorderBottom(1).BorderColor(Colors.Grey.Lighten2)
            .PaddingBottom(8).Row(row =>
        {
            row.RelativeItem().Row(brand =>
            {
                // A null result, from a missing or undecodable logo, lets the identity block take
                // the whole brand width.
                var logo = DecodeLogo(company);
                if (logo != null)
                {
                    brand.ConstantItem(PdfLayoutPolicy.LogoWidth)
                        .Height(PdfLayoutPolicy.LogoHeight).Image(logo)
                        .FitArea();
                    brand.RelativeItem().PaddingLeft(8)
                        .Element(c => CompanyIdentity(c, company, palette));
                }
                else
                {
                    brand.RelativeItem()
                        .Element(c => CompanyIdentity(c, company, palette));
                }
            });
            row.ConstantItem(PdfLayoutPolicy.DunningTitleWidth).AlignRight().Column(col =>
            {
                col.Item().Element(c => PdfLayoutPolicy
                    .DocumentTitle(
                        c,
                        title,
                        PdfLayoutPolicy.DunningTitleWidth,
                        maximumFontSize: titleMaximumFontSize,
                        minimumFontSize: titleMinimumFontSize,
                        color: palette.Strong));
                col.Item().PaddingTop(3).AlignRight().Text(invoiceLabel + " " + invoiceNo).SemiBold();
                col.Item().AlignRight().Text(reminderDate.ToString("dd.MM.yyyy")).FontSize(8);
            });
        });
    }

    /// <summary>
    /// Each line sits in a fixed-height box with ScaleToFit, so long names and addresses shrink to
    /// one line instead of wrapping.
    /// </summary>
    private static void CompanyIdentity(
        IContainer container,
        CompanyProfile company,
        PdfColorPalette palette)
    {
        container.Column(col =>
        {
            col.Item()
                .Height(16)
                .ScaleToFit()
                .Text(company.CompanyName)
                .Bold()
                .FontSize(14)
                .FontColor(palette.Strong);
            col.Item()
                .Height(9)
                .ScaleToFit()
                .Text($"{company.Street} {company.HouseNo} · {company.PostalCode} {company.City}")
                .FontSize(7);
            // Phone, email and website are joined with " · " and blanks are skipped. Phone and
            // website alone give "phone · website". When all three are blank the line is left out.
            var details = string.Join(" · ", new[] { company.Phone, company.Email, company.Website }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            if (!string.IsNullOrWhiteSpace(details))
            {
                col.Item()
                    .Height(9)
                    .ScaleToFit()
                    .Text(details)
                    .FontSize(7)
                    .FontColor(Colors.Grey.Darken3);
            }
        });
    }

    /// <summary>
    /// Normalizes CRLF and lone CR to LF, then splits on "\n\n". Entries are trimmed and empties
    /// dropped. "A\n\n\nB" yields "A" and "B" because the leftover newline is trimmed away. Each
    /// paragraph is broken into lines by SplitPlainTextForPaging, and every line becomes its own
    /// item, so a long body can break across pages between lines.
    /// </summary>
    private static void DunningBody(IContainer container, string body)
    {
        var paragraphs = body
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split(
                "\n\n",
                StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries);
        container.Column(col =>
        {
            for (var paragraphIndex = 0; paragraphIndex < paragraphs.Length; paragraphIndex++)
            {
                var wrappedLines = PdfLayoutPolicy.SplitPlainTextForPaging(
                    paragraphs[paragraphIndex], 600, 180);
                for (var lineIndex = 0; lineIndex < wrappedLines.Count; lineIndex++)
                {
                    var item = col.Item();
                    // Paragraph spacing is added only above the first line of the second and later
                    // paragraphs.
                    if (paragraphIndex > 0 && lineIndex == 0)
                        item = item.PaddingTop(8);
                    item.ShowEntire()
                        .Text(wrappedLines[lineIndex])
                        .LineHeight(1.25f);
                }
            }
        });
    }

    /// <summary>
    /// ShowEntire keeps the amount summary, payment request, closing and signature together on one
    /// page. The contact person line appears only when it is set.
    /// </summary>
    private static void FinalDunningBlock(IContainer container, CompanyProfile company, DunningDocumentSnapshot snapshot, PdfColorPalette palette)
    {
        container.ShowEntire().Column(col =>
        {
            col.Item().Element(c => AmountSummary(c, snapshot, palette));
            col.Item().PaddingTop(12).Text(snapshot.Text.PaymentRequest).Bold();
            col.Item().PaddingTop(8).Text(snapshot.Text.Closing);
            col.Item().PaddingTop(18).Text(company.CompanyName).SemiBold();
            if (!string.IsNullOrWhiteSpace(company.ContactPerson)) col.Item().Text(company.ContactPerson);
        });
    }

    /// <summary>
    /// Right-aligned 380-point table with a flexible label column and a fixed amount column. The
    /// fee row appears only when Fee is greater than zero. An empty full-width cell with a top
    /// border separates the rows from the bold total row.
    /// </summary>
    private static void AmountSummary(IContainer container, DunningDocumentSnapshot snapshot, PdfColorPalette palette)
    {
        container.PaddingTop(8)
            .AlignRight().Width(380)
            .Table(table =>
        {
            table.ColumnsDefinition(cols => { cols.RelativeColumn(); cols.ConstantColumn(PdfLayoutPolicy.DunningAmountColumnWidth); });
            Row(table, snapshot.Text.BalanceLabel, snapshot.Text.BalanceValue);
            Row(table, snapshot.Text.PaidAmountLabel, snapshot.Text.PaidAmountValue);
            Row(table, snapshot.Text.OpenAmountLabel, snapshot.Text.OpenAmountValue);
            if (snapshot.Fee > 0)
            {
                Row(table, snapshot.Text.FeeLabel, snapshot.Text.FeeValue);
            }
            // Spans both columns so the border runs under the label and the amount alike.
            table.Cell()
                .ColumnSpan(2)
                .PaddingTop(4)
                .BorderTop(1)
                .BorderColor(Colors.Grey.Lighten2)
                .Text(string.Empty);
            table.Cell().PaddingTop(7)
                .Text(snapshot.Text.NewAmountDueLabel)
                .Bold().FontSize(12);
            table.Cell().PaddingTop(7)
                .PaddingRight(5)
                .AlignRight()
                .Text(snapshot.Text.TotalDueValue)
                .Bold().FontSize(12)
                .FontColor(palette.Strong);
        });
    }

    /// <summary>
    /// Adds exactly two cells. The table fills cells left to right, so each call occupies one full
    /// row of the two-column layout.
    /// </summary>
    private static void Row(TableDescriptor table, string label, string value)
    {
        table.Cell().PaddingVertical(4).Text(label);
        table.Cell().PaddingVertical(4).PaddingRight(5).AlignRight().Text(value);
    }

    /// <summary>
    /// The SVG was generated with the A4 portrait sheet output size and is aligned to the page
    /// bottom.
    /// </summary>
    private static void QrBillPage(IContainer container, string qrSvg)
    {
        container.AlignBottom().Column(col => col.Item().Svg(qrSvg));
    }

    /// <summary>
    /// Called only from CreateSnapshot with the adjusted invoice, whose Customer was set from a
    /// checked non-null value. The amount encoded is therefore the total due. The IBAN loses its
    /// spaces, and a blank country code on either address defaults to "CH". The structured and
    /// legacy references come from ResolveInvoicePaymentData.
    /// </summary>
    private string GenerateQrSvg(CompanyProfile company, Invoice invoice)
    {
        var customer = invoice.Customer!;
        var paymentData = SwissQrBillInputValidator
            .ResolveInvoicePaymentData(company, invoice);
        var bill = new Bill
        {
            Account = paymentData.AccountIban.Replace(" ", string.Empty),
            Creditor = new Address
            {
                Name = company.CompanyName, Street = company.Street, HouseNo = company.HouseNo,
                PostalCode = company.PostalCode, Town = company.City,
                CountryCode = string.IsNullOrWhiteSpace(company.CountryCode) ? "CH" : company.CountryCode
            },
            Amount = invoice.TotalGross, Currency = invoice.Currency,
            Debtor = new Address
            {
                Name = customer.Name, Street = customer.Street, HouseNo = customer.HouseNo,
                PostalCode = customer.PostalCode, Town = customer.City,
                CountryCode = string.IsNullOrWhiteSpace(customer.CountryCode) ? "CH" : customer.CountryCode
            },
            Reference = paymentData.StructuredReference,
            UnstructuredMessage = BuildPaymentMessage(
                $"{_localization.T(invoice.Language, "DunningQrMessage")} {invoice.InvoiceNo} / {customer.Name}",
                paymentData.LegacyReference),
            Format = new BillFormat
            {
                Language = MapLanguage(invoice.Language),
                GraphicsFormat = GraphicsFormat.SVG,
                OutputSize = OutputSize.A4PortraitSheet
            }
        };
        // The generated bytes are decoded as UTF-8 SVG text. Only QRBillValidationException is
        // wrapped with a localized message, logged and rethrown; other exceptions propagate
        // unchanged.
        try { return System.Text.Encoding.UTF8.GetString(QRBill.Generate(bill)); }
        catch (QRBillValidationException ex)
        {
            var wrapped = new InvalidOperationException(
                AppText.Format("ErrorSwissQrBillValidationFailed", ex.Message),
                ex);
            AppLog.Error("Swiss QR bill generation failed validation.", wrapped);
            throw wrapped;
        }
    }

    /// <summary>
    /// The legacy reference is appended as " / Ref ..." only when present. The result is cut to its
    /// first 140 characters, so a 150-character message loses its last 10.
    /// </summary>
    private static string BuildPaymentMessage(string baseMessage, string legacyReference)
    {
        var value = string.IsNullOrWhiteSpace(legacyReference) ? baseMessage : baseMessage + " / Ref " + legacyReference;
        return value.Length > 140 ? value[..140] : value;
    }

    /// <summary>
    /// Any language without an explicit match falls back to German.
    /// </summary>
    private static Language MapLanguage(CustomerLanguage language) => language switch
    {
        CustomerLanguage.FR => Language.FR,
        CustomerLanguage.IT => Language.IT,
        CustomerLanguage.EN => Language.EN,
        _ => Language.DE
    };

    /// <summary>
    /// The four known levels map to localization keys. Any other level uses the rule's own name as
    /// the title.
    /// </summary>
    private string LevelTitle(CustomerLanguage language, DunningLevel level, string fallback)
    {
        var key = level switch
        {
            DunningLevel.PaymentReminder => "DunningLevelPaymentReminder",
            DunningLevel.FirstReminder => "DunningLevelFirstReminder",
            DunningLevel.SecondReminder => "DunningLevelSecondReminder",
            DunningLevel.Collection => "DunningLevelCollection",
            _ => string.Empty
        };
        return string.IsNullOrWhiteSpace(key) ? fallback : _localization.T(language, key);
    }

    /// <summary>
    /// The localized template is filled with the deadline formatted as dd.MM.yyyy at position {0}.
    /// </summary>
    private string PaymentRequest(CustomerLanguage language, DateOnly deadline)
        => string.Format(_localization.T(language, "DunningPaymentDeadline"), deadline.ToString("dd.MM.yyyy"));

    private static string Money(decimal value, string currency)
        => PdfLayoutPolicy.FormatMoney(value, currency);

    /// <summary>
    /// Must copy the same fields CreateSnapshot captures. A field omitted here renders with its
    /// default value even though the snapshot holds it.
    /// </summary>
    private static CompanyProfile ToCompanyProfile(DunningCompanySnapshot source) => new()
    {
        CompanyName = source.CompanyName, ContactPerson = source.ContactPerson,
        Street = source.Street, HouseNo = source.HouseNo, PostalCode = source.PostalCode,
        City = source.City, CountryCode = source.CountryCode, Website = source.Website,
        Phone = source.Phone, Email = source.Email, LogoBase64 = source.LogoBase64,
        LogoMimeType = source.LogoMimeType, Iban = source.Iban, QrIban = source.QrIban,
        RecipientAddressPosition = source.RecipientAddressPosition,
        PdfAccentColor = source.PdfAccentColor
    };
    /// <summary>
    /// The snapshot stores no customer language, so the invoice language stored in the snapshot is
    /// assigned here.
    /// </summary>
    private static Customer ToCustomer(DunningCustomerSnapshot source, CustomerLanguage language) => new()
    {
        Name = source.Name, ContactPerson = source.ContactPerson, Street = source.Street,
        HouseNo = source.HouseNo, PostalCode = source.PostalCode, City = source.City,
        CountryCode = source.CountryCode, Language = language
    };

    /// <summary>
    /// Returns null for a blank value. Invalid base64 is logged and also returns null, so the PDF
    /// still renders, just without the logo.
    /// </summary>
    private static byte[]? DecodeLogo(CompanyProfile company)
    {
        if (string.IsNullOrWhiteSpace(company.LogoBase64)) return null;
        try { return Convert.FromBase64String(company.LogoBase64); }
        catch (Exception ex) { AppLog.Error("Could not decode the company logo for a dunning PDF.", ex); return null; }
    }
}
