/*
 * Builds payment references from invoice numbers by keeping only the allowed characters, adding a
 * prefix and cutting the result to the library's length limit.
 */
using Codecrete.SwissQRBill.Generator;

namespace VelteLio.Application.Services;

/// <summary>
/// Builds Swiss QR (27-digit SwissQRReference) and ISO 11649 (RF) references from an invoice number.
/// </summary>
public sealed class PaymentReferenceService
{
    public string CreateQrReference(int customerId, string invoiceNo)
    {
        var digits = new string(invoiceNo.Where(char.IsDigit).ToArray());
        // Customer 42 with invoice "INV-2024-0007" gives "000042202400007"; anything longer than
        // 26 digits keeps its last 26, leaving room for the check digit.
        var payload = $"{customerId:000000}{digits}";
        if (payload.Length > 26)
            payload = payload[^26..];

        return Payments.CreateQRReference(payload);
    }

    public string CreateIso11649Reference(string invoiceNo)
    {
        var alphaNumeric = new string((("QRF" + invoiceNo).Where(char.IsLetterOrDigit)).ToArray()).ToUpperInvariant();
        if (alphaNumeric.Length > 21)
            alphaNumeric = alphaNumeric[^21..];

        return Payments.CreateIso11649Reference(alphaNumeric);
    }
}
