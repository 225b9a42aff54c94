/*
 * Derives the set of VAT rates a quote or invoice actually uses, and whether exactly one rate
 * applies. Rates come from standard lines with a non-zero net. Each rate is clamped at zero,
 * rounded to two places, deduplicated and sorted ascending. When VAT is not applied, the set is
 * just 0.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services;

/// <summary>
/// Resolves document-level VAT rates without changing persisted line rates.
/// </summary>
public static class DocumentVatRatePolicy
{
    public static IReadOnlyList<decimal> GetEffectiveRates(Quote quote)
    {
        ArgumentNullException.ThrowIfNull(quote);

        // With VAT switched off, the document reports a single rate of 0 whatever its lines hold.
        if (!quote.VatApplied) return new[] { 0m };

        // Zero-net lines are left out. For example, 19 on a 0-net line and 7 on a priced line give
        // [7].
        return quote.Lines
            .Where(line => line.LineType == DocumentLineType.Standard && line.LineNet != 0m)
            .Select(line => NormalizeRate(line.VatRate))
            .Distinct()
            .OrderBy(rate => rate)
            .ToList();
    }

    public static IReadOnlyList<decimal> GetEffectiveRates(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        if (!invoice.VatApplied) return new[] { 0m };

        return invoice.Lines
            .Where(line => line.LineType == DocumentLineType.Standard && line.LineNet != 0m)
            .Select(line => NormalizeRate(line.VatRate))
            .Distinct()
            .OrderBy(rate => rate)
            .ToList();
    }

    public static bool TryGetSingleEffectiveRate(Quote quote, out decimal rate)
        => TryGetSingleEffectiveRate(GetEffectiveRates(quote), out rate);

    public static bool TryGetSingleEffectiveRate(Invoice invoice, out decimal rate)
        => TryGetSingleEffectiveRate(GetEffectiveRates(invoice), out rate);

    private static bool TryGetSingleEffectiveRate(IReadOnlyList<decimal> rates, out decimal rate)
    {
        // Two or more distinct rates return false with rate 0. An empty list, meaning no priced
        // standard lines, returns true with rate 0.
        if (rates.Count > 1)
        {
            rate = 0m;
            return false;
        }

        rate = rates.Count == 1 ? rates[0] : 0m;
        return true;
    }

    /// <summary>
    /// Negative rates become 0, and 19.005 becomes 19.01.
    /// </summary>
    private static decimal NormalizeRate(decimal value)
        => Math.Round(Math.Max(0m, value), 2, MidpointRounding.AwayFromZero);
}
