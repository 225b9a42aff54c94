/*
 * Normalises free-form number text to an invariant "digits.digits" string and hands it to
 * decimal.TryParse. Spacing group characters and one leading sign are removed first, and anything
 * other than digits, dots and commas is then rejected. Which of '.' or ',' is the decimal point
 * depends on which ones occur and how often, and TryRemoveGrouping checks the group sizes of the
 * separator that is not the decimal point. The culture is consulted only for one ambiguous
 * pattern.
 */
namespace VelteLio.Application.Services;

/// <summary>
/// Parses numbers using the punctuation families used by Swiss business documents.
/// Accepted thousands-separator spelling stays within one family; mixed separators
/// use the last separator as the decimal point.
/// </summary>
public static class SwissNumberParser
{
    /// <summary>
    /// These characters are removed wherever they appear, without any group-size check, so "1'2'3"
    /// parses as 123.
    /// </summary>
    private static readonly char[] SpacingGroupSeparators = ['\'', '’', ' ', '\u00A0', '\u202F'];

    /// <summary>
    /// With no culture, the ambiguity check below never rejects input.
    /// </summary>
    public static bool TryParse(string? input, out decimal value)
        => TryParse(input, null, out value);

    public static bool TryParse(string? input, System.Globalization.CultureInfo? culture, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = new string(input.Trim().Where(c => Array.IndexOf(SpacingGroupSeparators, c) < 0).ToArray());
        if (text.Length == 0)
        {
            return false;
        }

        var sign = string.Empty;
        // Only one leading sign is accepted, and '+' is dropped. Because spaces were already
        // removed, "- 5" parses as -5.
        if (text[0] is '+' or '-')
        {
            sign = text[0] == '-' ? "-" : string.Empty;
            text = text[1..];
        }

        if (text.Length == 0 || text.Any(c => !char.IsAsciiDigit(c) && c != '.' && c != ','))
        {
            return false;
        }

        var lastDot = text.LastIndexOf('.');
        var lastComma = text.LastIndexOf(',');
        string integerPart;
        string fractionPart;

        // When both separators occur, the later one is the decimal point. For example, "1.234,56"
        // becomes 1234.56 and "1,234.5" becomes 1234.5. "1,2.3,4" is rejected because the decimal
        // character also appears in the integer part.
        if (lastDot >= 0 && lastComma >= 0)
        {
            var decimalIndex = Math.Max(lastDot, lastComma);
            var groupSeparator = decimalIndex == lastDot ? ',' : '.';
            integerPart = text[..decimalIndex];
            fractionPart = text[(decimalIndex + 1)..];
            if (fractionPart.Contains('.') || fractionPart.Contains(',') ||
                integerPart.Contains(text[decimalIndex]) ||
                !TryRemoveGrouping(integerPart, groupSeparator, out integerPart))
            {
                return false;
            }
        }
        else if (lastDot >= 0 || lastComma >= 0)
        {
            var separator = lastDot >= 0 ? '.' : ',';
            // Repeated occurrences can only be grouping, so "1.234.567" becomes 1234567, while
            // "1.23.4" fails the group-size check.
            if (text.Count(c => c == separator) > 1)
            {
                if (!TryRemoveGrouping(text, separator, out integerPart))
                {
                    return false;
                }
                fractionPart = string.Empty;
            }
            else
            {
                // A single occurrence is taken as the decimal point: "12,5" becomes 12.5, ",5"
                // becomes 0.5 and "5," becomes 5.
                var separatorIndex = text.IndexOf(separator);
                integerPart = text[..separatorIndex];
                fractionPart = text[(separatorIndex + 1)..];

                // A 1–3 digit prefix with three fractional digits remains ambiguous.
                // Reject it only when the active culture itself uses this
                // separator for grouping and not for decimals; otherwise accept invariant
                // decimal input such as "1.250" for callers pinned to InvariantCulture.
                if (fractionPart.Length == 3 &&
                    integerPart.Length is > 0 and <= 3 &&
                    culture is not null &&
                    culture.NumberFormat.NumberGroupSeparator == separator.ToString() &&
                    culture.NumberFormat.NumberDecimalSeparator != separator.ToString())
                {
                    // Example: under a culture with '.' for grouping and ',' for decimals, "1.250"
                    // is rejected, while "1234.250" and "12.2500" still parse as decimals.
                    return false;
                }
            }
        }
        else
        {
            integerPart = text;
            fractionPart = string.Empty;
        }

        // This rejects a lone "." or ",".
        if (integerPart.Length == 0 && fractionPart.Length == 0)
        {
            return false;
        }

        // decimal.TryParse returns false when the value is beyond the decimal range.
        return decimal.TryParse(
            sign + (integerPart.Length == 0 ? "0" : integerPart) +
            (fractionPart.Length == 0 ? string.Empty : "." + fractionPart),
            System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Without the separator, only a non-empty string passes. Otherwise the first group must have 1
    /// to 3 digits and every later group exactly 3, so "12.345.678" passes while "1234.567" and
    /// "1.234." fail.
    /// </summary>
    private static bool TryRemoveGrouping(string integerPart, char separator, out string digits)
    {
        digits = integerPart;
        if (!integerPart.Contains(separator))
        {
            return integerPart.Length > 0;
        }

        var groups = integerPart.Split(separator);
        var firstLength = groups[0].Length;
        if (firstLength is < 1 or > 3 || groups.Skip(1).Any(group => group.Length != 3))
        {
            return false;
        }

        digits = string.Concat(groups);
        return true;
    }
}
