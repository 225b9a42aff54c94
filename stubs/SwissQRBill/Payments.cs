// Stand-in for Codecrete.SwissQRBill.Generator.Payments: IBAN, QR-IBAN, QR reference and ISO 11649 checks.
namespace Codecrete.SwissQRBill.Generator;

public static class Payments
{
    private static readonly int[] Mod10Table = [0, 9, 4, 6, 8, 2, 7, 1, 3, 5];

    public static bool IsValidIban(string? iban) =>
        iban is { Length: >= 5 and <= 34 } && char.IsAsciiLetterUpper(iban[0]) && char.IsAsciiLetterUpper(iban[1])
        && char.IsAsciiDigit(iban[2]) && char.IsAsciiDigit(iban[3]) && Mod97(iban[4..] + iban[..4]) == 1;

    /// <summary>A CH/LI IBAN whose institution id (positions 5-9) lies in 30000-31999.</summary>
    public static bool IsQrIban(string? iban) =>
        IsValidIban(iban) && (iban!.StartsWith("CH") || iban.StartsWith("LI")) && iban.Length == 21
        && int.TryParse(iban.AsSpan(4, 5), out var iid) && iid is >= 30000 and <= 31999;

    public static bool IsValidQrReference(string? reference) =>
        reference is { Length: 27 } && reference.All(char.IsAsciiDigit) && Mod10Check(reference[..26]) == reference[26];

    public static string CreateQRReference(string rawReference)
    {
        if (rawReference.Length is 0 or > 26 || !rawReference.All(char.IsAsciiDigit))
            throw new ArgumentException("A QR reference needs 1 to 26 digits.", nameof(rawReference));
        var payload = rawReference.PadLeft(26, '0');
        return payload + Mod10Check(payload);
    }

    public static bool IsValidIso11649Reference(string? reference) =>
        reference is { Length: >= 5 and <= 25 } && reference.StartsWith("RF") && char.IsAsciiDigit(reference[2])
        && char.IsAsciiDigit(reference[3]) && Mod97(reference[4..] + reference[..4]) == 1;

    public static string CreateIso11649Reference(string rawReference)
    {
        if (rawReference.Length is 0 or > 21 || Mod97(rawReference) < 0)
            throw new ArgumentException("A creditor reference needs 1 to 21 letters or digits.", nameof(rawReference));
        return $"RF{98 - Mod97(rawReference + "RF00"):00}{rawReference}";
    }

    private static char Mod10Check(string digits)
    {
        var carry = 0;
        foreach (var c in digits) carry = Mod10Table[(carry + c - '0') % 10];
        return (char)('0' + (10 - carry) % 10);
    }

    /// <summary>Remainder mod 97 with letters as 10-35; -1 for any character that is not 0-9 or A-Z.</summary>
    private static int Mod97(string value)
    {
        var rest = 0;
        foreach (var c in value)
        {
            if (char.IsAsciiDigit(c)) rest = (rest * 10 + c - '0') % 97;
            else if (char.IsAsciiLetterUpper(c)) rest = (rest * 100 + c - 'A' + 10) % 97;
            else return -1;
        }
        return rest;
    }
}
