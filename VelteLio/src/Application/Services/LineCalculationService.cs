/*
 * Computes line totals for invoice and quote lines with the same discount rules, using decimal
 * arithmetic rounded to two places away from zero. Calculate normalizes the discount settings and
 * returns the net amount. The two Recalculate overloads write those values back onto the line,
 * then add VAT and gross.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public static class LineCalculationService
{
    /// <summary>
    /// Writes the normalized discount fields back, so the line's stored discount matches the
    /// computed net. VAT is net times rate over 100: 53.97 at 8.1 gives 4.37157, rounded to 4.37,
    /// for a gross of 58.34. When the VAT flag is false, VAT is 0 and gross equals net.
    /// </summary>
    public static void Recalculate(InvoiceLine line, bool isVatLiable)
    {
        var calculation = Calculate(
            line.Quantity,
            line.UnitPrice,
            line.DiscountMode,
            line.DiscountPercent,
            line.DiscountAmount);

        line.DiscountMode = calculation.DiscountMode;
        line.DiscountPercent = calculation.DiscountPercent;
        line.DiscountAmount = calculation.DiscountAmount;
        line.LineNet = calculation.LineNet;
        line.LineVat = isVatLiable ? Math.Round((line.LineNet * line.VatRate) / 100m, 2, MidpointRounding.AwayFromZero) : 0m;
        line.LineGross = line.LineNet + line.LineVat;
    }

    public static void Recalculate(QuoteLine line, bool isVatLiable)
    {
        var calculation = Calculate(
            line.Quantity,
            line.UnitPrice,
            line.DiscountMode,
            line.DiscountPercent,
            line.DiscountAmount);

        line.DiscountMode = calculation.DiscountMode;
        line.DiscountPercent = calculation.DiscountPercent;
        line.DiscountAmount = calculation.DiscountAmount;
        line.LineNet = calculation.LineNet;
        line.LineVat = isVatLiable ? Math.Round((line.LineNet * line.VatRate) / 100m, 2, MidpointRounding.AwayFromZero) : 0m;
        line.LineGross = line.LineNet + line.LineVat;
    }

    /// <summary>
    /// An undefined mode falls back to Percent, and negative inputs are raised to 0. Only the
    /// active mode keeps a value. Percent is capped at 100, and an amount is capped at the line
    /// total. Zero and negative totals, such as credit lines, carry no discount and keep their
    /// sign. Example: 3 × 19.99 = 59.97, and 10% gives 5.997, so net is 53.97 and the applied
    /// discount is 6.00. An amount of 80 on the same line is cut to 59.97, giving net 0.
    /// </summary>
    public static LineDiscountResult Calculate(
        decimal quantity,
        decimal unitPrice,
        DiscountType discountMode,
        decimal discountPercent,
        decimal discountAmount)
    {
        var amountBeforeDiscount = quantity * unitPrice;
        var mode = Enum.IsDefined(typeof(DiscountType), discountMode) ? discountMode : DiscountType.Percent;
        var percent = Math.Max(0m, discountPercent);
        var amount = Math.Max(0m, discountAmount);
        decimal appliedAmount;

        if (amountBeforeDiscount > 0m)
        {
            if (mode == DiscountType.Amount)
            {
                percent = 0m;
                amount = Math.Round(Math.Min(amount, amountBeforeDiscount), 2, MidpointRounding.AwayFromZero);
                appliedAmount = amount;
            }
            else
            {
                amount = 0m;
                percent = Math.Min(percent, 100m);
                appliedAmount = amountBeforeDiscount * percent / 100m;
            }
        }
        else
        {
            percent = 0m;
            amount = 0m;
            appliedAmount = 0m;
        }

        // A non-negative total never yields a negative net, while a negative total passes through
        // unchanged.
        var net = amountBeforeDiscount >= 0m
            ? Math.Max(0m, amountBeforeDiscount - appliedAmount)
            : amountBeforeDiscount - appliedAmount;
        var lineNet = ClampPositiveDiscountResult(
            amountBeforeDiscount,
            Math.Round(net, 2, MidpointRounding.AwayFromZero));

        return new LineDiscountResult(
            mode,
            percent,
            amount,
            Math.Round(appliedAmount, 2, MidpointRounding.AwayFromZero),
            lineNet);
    }

    /// <summary>
    /// Turns a negative rounded result into 0 when the pre-discount amount is not negative.
    /// </summary>
    private static decimal ClampPositiveDiscountResult(decimal amountBeforeDiscount, decimal roundedResult)
        => amountBeforeDiscount >= 0m && roundedResult < 0m
            ? 0m
            : roundedResult;
}

public readonly record struct LineDiscountResult(
    DiscountType DiscountMode,
    decimal DiscountPercent,
    decimal DiscountAmount,
    decimal AppliedDiscountAmount,
    decimal LineNet);
