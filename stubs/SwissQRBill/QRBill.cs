// Stand-in for Codecrete.SwissQRBill.Generator.QRBill: validates a bill and draws its payment part as SVG,
// with a QR code (QRCoder) carrying the Swiss payment text (SPC, one field a line).
using System.Globalization;
using System.Security;
using System.Text;
using QRCoder;

namespace Codecrete.SwissQRBill.Generator;

public static class QRBill
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Receipt, payment part, account, reference, additional information, payable by, currency, amount.
    private static readonly Dictionary<Language, string[]> Labels = new()
    {
        [Language.DE] = "Empfangsschein|Zahlteil|Konto / Zahlbar an|Referenz|Zusätzliche Informationen|Zahlbar durch|Währung|Betrag".Split('|'),
        [Language.FR] = "Récépissé|Section paiement|Compte / Payable à|Référence|Informations supplémentaires|Payable par|Monnaie|Montant".Split('|'),
        [Language.IT] = "Ricevuta|Sezione pagamento|Conto / Pagabile a|Riferimento|Informazioni supplementari|Pagabile da|Valuta|Importo".Split('|'),
        [Language.EN] = "Receipt|Payment part|Account / Payable to|Reference|Additional information|Payable by|Currency|Amount".Split('|'),
    };

    public static byte[] Generate(Bill bill)
    {
        var account = (bill.Account ?? "").Replace(" ", "").ToUpperInvariant();
        var reference = (bill.Reference ?? "").Replace(" ", "").ToUpperInvariant();
        Validate(bill, account, reference);

        var qrIban = Payments.IsQrIban(account);
        var refType = qrIban ? "QRR" : reference.Length > 0 ? "SCOR" : "NON";
        var amount = bill.Amount?.ToString("0.00", Inv) ?? "";
        var payload = string.Join("\n", new[] { "SPC", "0200", "1", account }
            .Concat(AddressFields(bill.Creditor)).Concat(Enumerable.Repeat("", 7))
            .Concat([amount, bill.Currency!.ToUpperInvariant()]).Concat(AddressFields(bill.Debtor))
            .Concat([refType, reference, bill.UnstructuredMessage ?? "", "EPD"]));
        return Encoding.UTF8.GetBytes(Svg(bill, account, reference, payload));
    }

    private static void Validate(Bill bill, string account, string reference)
    {
        var errors = new List<string>();
        if (!Payments.IsValidIban(account) || !(account.StartsWith("CH") || account.StartsWith("LI")))
            errors.Add("account is not a valid CH or LI IBAN");
        if (!IsComplete(bill.Creditor))
            errors.Add("creditor needs name, town and a two-letter country code");
        if (bill.Debtor is { } d && !string.IsNullOrWhiteSpace(d.Name + d.Town) && !IsComplete(d))
            errors.Add("debtor needs name, town and a two-letter country code");
        if (bill.Currency is not ("CHF" or "EUR" or "chf" or "eur"))
            errors.Add("currency must be CHF or EUR");
        if (bill.Amount is < 0.01m or > 999999999.99m)
            errors.Add("amount must be between 0.01 and 999999999.99");
        if (Payments.IsQrIban(account) && !Payments.IsValidQrReference(reference))
            errors.Add("a QR-IBAN needs a valid QR reference");
        else if (!Payments.IsQrIban(account) && reference.Length > 0 && !Payments.IsValidIso11649Reference(reference))
            errors.Add(Payments.IsValidQrReference(reference)
                ? "a QR reference needs a QR-IBAN" : "reference is not a valid ISO 11649 creditor reference");
        if ((bill.UnstructuredMessage ?? "").Length > 140)
            errors.Add("unstructured message is longer than 140 characters");
        if (errors.Count > 0)
            throw new QRBillValidationException("Invalid QR bill: " + string.Join("; ", errors));
    }

    private static bool IsComplete(Address? a) =>
        a != null && !string.IsNullOrWhiteSpace(a.Name) && !string.IsNullOrWhiteSpace(a.Town)
        && a.CountryCode?.Trim().Length == 2;

    private static string[] AddressFields(Address? a) => IsComplete(a)
        ? ["S", a!.Name!.Trim(), a.Street ?? "", a.HouseNo ?? "", a.PostalCode ?? "", a.Town!.Trim(), a.CountryCode!.Trim().ToUpperInvariant()]
        : ["", "", "", "", "", "", ""];

    private static string[] AddressLines(Address? a) => IsComplete(a)
        ? [a!.Name!.Trim(), $"{a.Street} {a.HouseNo}".Trim(), $"{a.PostalCode} {a.Town}".Trim()]
        : [];

    private static string FormatAccount(string account) => string.Join(" ", account.Chunk(4).Select(c => new string(c)));

    // QR references are grouped in fives from the right, creditor references in fours.
    private static string FormatReference(string r) => r.StartsWith("RF")
        ? string.Join(" ", r.Chunk(4).Select(c => new string(c)))
        : string.Join(" ", r.Reverse().Chunk(5).Select(c => new string(c.Reverse().ToArray())).Reverse());

    private static string Svg(Bill bill, string account, string reference, string payload)
    {
        // Only the language is taken from bill.Format, with German as the default. Whatever output
        // size or graphics format the bill asks for, this stub always returns an A4 page as SVG.
        // The library honours those settings instead, for example by producing PDF or PNG output.
        var l = Labels[bill.Format?.Language ?? Language.DE];
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"210mm\" height=\"297mm\" viewBox=\"0 0 210 297\" font-family=\"Helvetica, Arial, sans-serif\">\n");
        sb.Append("<path d=\"M0,192H210M62,192V297\" stroke=\"black\" stroke-width=\"0.2\" stroke-dasharray=\"1,1\" fill=\"none\"/>\n");
        void Text(double x, double y, string text, double size, bool bold = false) => sb.Append(Inv,
            $"<text x=\"{x}\" y=\"{y:0.#}\" font-size=\"{size * 0.3528:0.##}\"{(bold ? " font-weight=\"bold\"" : "")}>{SecurityElement.Escape(text)}</text>\n");
        double Block(double x, double y, string label, IEnumerable<string> lines, double size)
        {
            Text(x, y, label, size - 1, true);
            foreach (var line in lines) Text(x, y += size * 0.45, line, size);
            return y + size * 0.6;
        }

        var creditor = new[] { FormatAccount(account) }.Concat(AddressLines(bill.Creditor)).ToArray();
        var amount = bill.Amount?.ToString("#,##0.00", Inv).Replace(',', ' ') ?? "";
        var refLines = reference.Length > 0 ? new[] { FormatReference(reference) } : [];
        var message = string.IsNullOrEmpty(bill.UnstructuredMessage) ? [] : new[] { bill.UnstructuredMessage };
        foreach (var (x, y, size, lines) in new[] { (5.0, 199.0, 8.0, Array.Empty<string>()), (118.0, 199.0, 10.0, message) })
        {
            var yy = Block(x, y + 6, l[2], creditor, size);
            if (refLines.Length > 0) yy = Block(x, yy, l[3], refLines, size);
            if (lines.Length > 0) yy = Block(x, yy, l[4], lines, size);
            Block(x, yy, l[5], AddressLines(bill.Debtor), size);
        }
        Text(5, 199, l[0], 11, true);
        Text(67, 199, l[1], 11, true);
        foreach (var (x, y, size) in new[] { (5.0, 270.0, 8.0), (67.0, 262.0, 10.0) })
        {
            Text(x, y, l[6], size - 1, true);
            Text(x + 15, y, l[7], size - 1, true);
            Text(x, y + 5, bill.Currency!.ToUpperInvariant(), size);
            Text(x + 15, y + 5, amount, size);
        }

        // QR code of 46 mm without its quiet zone, at x 67, y 209, with the Swiss cross in its centre.
        var matrix = new QRCodeGenerator().CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, forceUtf8: true).ModuleMatrix;
        var quiet = 4;
        var s = 46.0 / (matrix.Count - 2 * quiet);
        sb.Append("<path fill=\"black\" d=\"");
        for (var r = quiet; r < matrix.Count - quiet; r++)
            for (var c = quiet; c < matrix.Count - quiet; c++)
                if (matrix[r][c]) sb.Append(Inv, $"M{67 + (c - quiet) * s:0.###},{209 + (r - quiet) * s:0.###}h{s:0.###}v{s:0.###}h-{s:0.###}z");
        sb.Append("\"/>\n<rect x=\"86.5\" y=\"228.5\" width=\"7\" height=\"7\" fill=\"black\" stroke=\"white\" stroke-width=\"0.5\"/>\n");
        sb.Append("<path d=\"M88.9,229.9h1.2v1.8h1.8v1.2h-1.8v1.8h-1.2v-1.8h-1.8v-1.2h1.8z\" fill=\"white\"/>\n</svg>\n");
        return sb.ToString();
    }
}
