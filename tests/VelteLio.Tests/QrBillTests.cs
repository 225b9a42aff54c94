/*
 * Tests Swiss QR-bill input: check digits of payment references, validation of IBANs in the
 * company profile and on invoices, and the invoice PDF with its QR reference. Company builds a
 * valid sender profile, and the IBAN can be swapped to trigger the error cases. Each error is
 * checked against the localized text the user would see.
 */
using UglyToad.PdfPig;
using VelteLio.Application.Services;
using VelteLio.Domain;

namespace VelteLio.Tests;

public sealed class QrBillTests
{
    /// <summary>
    /// BadIban differs from Iban only in its last digit, so its check digits fail.
    /// </summary>
    private const string Iban = "CH9300762011623852957", QrIban = "CH4431999123000889012", BadIban = "CH9300762011623852958";

    private static CompanyProfile Company(string iban = Iban) => new()
    {
        CompanyName = "Muster AG", Street = "Bahnhofstrasse", HouseNo = "1", PostalCode = "3000", City = "Bern",
        CountryCode = "CH", Iban = iban, QrIban = QrIban, DefaultCurrency = "CHF", PaymentTermsDays = 30
    };

    [Fact]
    public void References_carry_their_check_digits_and_a_wrong_digit_is_rejected()
    {
        var references = new PaymentReferenceService();
        // The numbers 42 and "2024-017" become "4220240178" with the hyphen dropped and a check
        // digit at the end, then zero-padded to 27 digits.
        var qr = references.CreateQrReference(42, "2024-017");
        Assert.Equal("000000000000000004220240178", qr);
        Assert.Equal(InvoicePaymentReferenceType.QrReference, SwissQrBillInputValidator.ClassifyPaymentReference(qr));
        // A changed check digit is not refused here; the reference is classed as Legacy instead.
        Assert.Equal(InvoicePaymentReferenceType.Legacy, SwissQrBillInputValidator.ClassifyPaymentReference(qr[..26] + "9"));
        // An ISO 11649 reference is "RF", two check digits and the reference body; changing 81 to
        // 82 below again yields Legacy.
        Assert.Equal("RF81QRF2024017", references.CreateIso11649Reference("2024-017"));
        Assert.Equal(InvoicePaymentReferenceType.Legacy, SwissQrBillInputValidator.ClassifyPaymentReference("RF82QRF2024017"));
    }

    [Fact]
    public void Validator_rejects_a_wrong_iban_and_a_qr_reference_on_a_plain_iban()
    {
        var ex = Assert.Throws<InvalidOperationException>(() => SwissQrBillInputValidator.ValidateCompanyProfile(Company(BadIban)));
        Assert.Contains(AppText.T("ErrorQrIbanInvalid"), ex.Message);

        // A QR reference paid to a plain IBAN rather than a QR-IBAN is rejected with the range
        // error.
        var invoice = new Invoice
        {
            TotalGross = 100m, PaymentReferenceType = InvoicePaymentReferenceType.QrReference,
            PaymentReference = "000000000000000004220240178", PaymentAccountIbanSnapshot = Iban
        };
        ex = Assert.Throws<InvalidOperationException>(() => SwissQrBillInputValidator.ValidateInvoiceForQrBill(Company(), invoice));
        Assert.Contains(AppText.T("ErrorQrIbanInvalidRange"), ex.Message);
    }

    [Fact]
    public void Invoice_pdf_holds_number_total_and_qr_reference_and_bad_data_gives_the_users_error()
    {
        using var s = new TestServices();
        s.Company.Save(Company());
        var customerId = s.Customers.Save(new Customer
        {
            CustomerNo = "K-1", Name = "Beispiel GmbH", Street = "Weg", HouseNo = "2", PostalCode = "8000", City = "Zürich"
        });
        var invoice = s.InvoiceService.CreateDraft(customerId);
        invoice.Lines.Add(new InvoiceLine { Position = 1, Text = "Beratung", Quantity = 2, UnitPrice = 150m });
        // The invoice is saved and read back, so it has the stored number and the payment
        // reference.
        invoice = s.InvoiceService.GetById(s.InvoiceService.Save(invoice))!;
        var path = Path.Combine(s.Directory, "invoice.pdf");

        s.InvoicePdf.Generate(s.Company.Get(), invoice, path, []);

        using (var pdf = PdfDocument.Open(path))
        {
            // Spaces are removed so the reference and amounts match even when the PDF prints them
            // in groups.
            var text = string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", "");
            Assert.Contains(invoice.InvoiceNo, text);
            // Two units at 150 give 300.00.
            Assert.Contains("300.00", text);
            Assert.Equal(InvoicePaymentReferenceType.QrReference, invoice.PaymentReferenceType);
            Assert.Contains(invoice.PaymentReference, text);
        }

        // Generating the PDF runs the same profile validation as the validator.
        var ex = Assert.Throws<InvalidOperationException>(() => s.InvoicePdf.Generate(Company(BadIban), invoice, path, []));
        Assert.Contains(AppText.T("ErrorQrIbanInvalid"), ex.Message);
        var noTown = Company();
        noTown.City = "";
        ex = Assert.Throws<InvalidOperationException>(() => s.InvoicePdf.Generate(noTown, invoice, path, []));
        // Formatting the key with an empty argument gives the fixed start of the message that
        // wraps other validation errors.
        Assert.StartsWith(AppText.Format("ErrorSwissQrBillValidationFailed", ""), ex.Message);
    }
}
