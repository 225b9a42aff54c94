using System.Globalization;
using System.Text.RegularExpressions;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Reads a number that a model wrote as text, e.g. "CHF 1'234.50", "12,50", "1.234,50", "8.1 %"
/// or "45.-"; null when no number can be read.
/// </summary>
internal static class AssistantNumberText
{
    internal static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The Swiss "45.-" means 45.00; currency, spaces, apostrophes and percent signs go.
        var value = Regex.Replace(text.Trim(), @"[.,]\s*[-–]$", string.Empty);
        value = Regex.Replace(value, @"[^\d.,\-]", string.Empty);
        // The dot of a currency word such as "Fr." is no separator.
        value = value.Trim('.', ',');
        // With both separators the last one is decimal; a single separator of one kind is decimal,
        // a repeated one groups thousands.
        var dots = value.Count(c => c == '.');
        var commas = value.Count(c => c == ',');
        char? decimalSeparator = dots > 0 && commas > 0 ? value[value.LastIndexOfAny(['.', ','])]
            : dots == 1 ? '.'
            : commas == 1 ? ','
            : null;
        var normalized = new string(value.Where(c => c is not ('.' or ',') || c == decimalSeparator).ToArray()).Replace(',', '.');
        return decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
    }
}
