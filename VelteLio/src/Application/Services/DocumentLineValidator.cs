/*
 * Checks invoice and quote lines and throws InvalidOperationException with a localized message
 * holding the line's position when a line breaks a rule. Both public overloads project their lines
 * into one private record, so a single loop applies the same rules to either document kind. The
 * projection is lazy, so lines are checked in order and checking stops at the first failure.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public static class DocumentLineValidator
{
    public static void Validate(Invoice invoice)
    {
        Validate(
            invoice.Lines.Select(l => new LineValues(
                l.Position, l.LineType, l.Quantity, l.UnitPrice,
                l.VatRate, l.DiscountMode, l.DiscountPercent, l.DiscountAmount)));
    }

    public static void Validate(Quote quote)
    {
        Validate(
            quote.Lines.Select(l => new LineValues(
                l.Position, l.LineType, l.Quantity, l.UnitPrice,
                l.VatRate, l.DiscountMode, l.DiscountPercent, l.DiscountAmount)));
    }

    private static void Validate(IEnumerable<LineValues> lines)
    {
        foreach (var line in lines)
        {
            // The VAT range applies to every line type, document discounts included, and both
            // bounds are inclusive, so 0 and 100 pass.
            if (line.VatRate is < 0m or > 100m)
                throw new InvalidOperationException(
                    AppText.Format("ErrorLineVatRateRange", line.Position));
            // Document-discount lines skip the quantity and discount checks below.
            if (line.LineType != DocumentLineType.DocumentDiscount)
            {
                if (line.Quantity < 0m)
                    throw new InvalidOperationException(AppText.Format("ErrorLineQuantityNegative", line.Position));
                // A percent of exactly 100 passes, and DiscountAmount has only a lower bound here.
                if (line.DiscountPercent is < 0m or > 100m ||
                    line.DiscountAmount < 0m)
                {
                    throw new InvalidOperationException(
                        AppText.Format("ErrorLineDiscountRange", line.Position));
                }
            }
        }
    }

    private sealed record LineValues(
        int Position,
        DocumentLineType LineType,
        decimal Quantity,
        decimal UnitPrice,
        decimal VatRate,
        DiscountType DiscountMode,
        decimal DiscountPercent,
        decimal DiscountAmount);
}
