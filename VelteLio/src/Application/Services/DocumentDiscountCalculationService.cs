/*
 * Spreads whole-document discount lines over a document's standard lines and works out line and
 * document totals. Calculate walks the lines in order and keeps a remaining-net array that each
 * discount line reduces in turn, so a later discount applies to what earlier ones left.
 * AllocateDiscount splits each discount into whole cents across lines. Its VAT effect is the drop
 * in recomputed document VAT rather than a rate applied to the discount. Every money value is
 * rounded through RoundMoney.
 */
namespace VelteLio.Application.Services;

/// <summary>
/// Centrální kalkulační výpočet dokladových slev uplatňovaných na celý dokument.
/// </summary>
public static class DocumentDiscountCalculationService
{
    /// <summary>
    /// Position in the lines list with that line's current remaining net.
    /// </summary>
    private readonly record struct EligibleLine(int Index, decimal NetAmount);
    /// <summary>
    /// Fraction is the sub-cent part cut off when the line's share was floored to cents.
    /// </summary>
    private readonly record struct AllocationShare(int Index, decimal NetAmount, decimal FlooredAmount, decimal Fraction);

    /// <summary>
    /// Rozpočte dokladové slevy na standardní položky a vyčíslí jejich dopad na základ DPH i na DPH.
    /// </summary>
    public static DocumentCalculationResult Calculate(IReadOnlyList<DocumentCalculationLine> lines, bool isVatLiable)
    {
        // Only standard lines carry net here; other lines stay at 0 and never receive any
        // allocation.
        var remainingNet = lines
            .Select(line => line.LineType == VelteLio.Domain.DocumentLineType.Standard ? RoundMoney(line.NetAmount) : 0m)
            .ToArray();
        var lineResults = new DocumentCalculationLineResult[lines.Count];

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            // Standard lines keep their full net; their discount fields are echoed, clamped to
            // non-negative, but not applied.
            if (line.LineType == VelteLio.Domain.DocumentLineType.Standard)
            {
                var net = RoundMoney(line.NetAmount);
                var vat = isVatLiable ? RoundMoney(net * line.VatRate / 100m) : 0m;
                lineResults[i] = new(
                    VelteLio.Domain.DocumentLineType.Standard,
                    NormalizeDiscountMode(line.DiscountMode),
                    Math.Max(0, line.DiscountPercent),
                    Math.Max(0, line.DiscountAmount),
                    0, net, vat, net + vat);
                continue;
            }

            // The base is the current remaining net of every standard line, including lines placed
            // after this discount line.
            var eligible = remainingNet.Select((net, lineIndex) => new EligibleLine(lineIndex, net))
                .Where(x => lines[x.Index].LineType == VelteLio.Domain.DocumentLineType.Standard && x.NetAmount > 0).ToList();
            var eligibleBase = eligible.Sum(x => x.NetAmount);
            var mode = NormalizeDiscountMode(line.DiscountMode);
            var percent = Math.Max(0, line.DiscountPercent);
            var amount = Math.Max(0, line.DiscountAmount);
            // The inactive field is zeroed, so an Amount line reports percent 0 and any other mode
            // reports amount 0, with percent capped at 100.
            if (mode == VelteLio.Domain.DiscountType.Amount) { percent = 0; amount = RoundMoney(amount); }
            else { amount = 0; percent = Math.Min(percent, 100); }
            var requested = mode == VelteLio.Domain.DiscountType.Percent ? RoundMoney(eligibleBase * percent / 100m) : RoundMoney(amount);
            // The discount can never exceed the base; for example, 150.00 requested against 120.00
            // applies 120.00.
            var applied = eligibleBase <= 0 ? 0m : RoundMoney(Math.Min(requested, eligibleBase));
            var beforeVat = remainingNet.ToArray();
            var vatBefore = CalculateVat(lines, beforeVat, isVatLiable);
            foreach (var allocation in AllocateDiscount(eligible, eligibleBase, applied))
                remainingNet[allocation.Key] = RoundMoney(remainingNet[allocation.Key] - allocation.Value);
            var vatAfter = CalculateVat(lines, remainingNet, isVatLiable);
            // The VAT effect is measured as the difference of two full recalculations, so per-line
            // rounding is included; it is floored at zero.
            var appliedVat = RoundMoney(Math.Max(0, vatBefore - vatAfter));
            lineResults[i] = new(VelteLio.Domain.DocumentLineType.DocumentDiscount, mode, percent, amount, applied, -applied, -appliedVat, -RoundMoney(applied + appliedVat));
        }

        // Gross net sums the unrounded input amounts and rounds once.
        var grossNet = RoundMoney(lines.Where(x => x.LineType == VelteLio.Domain.DocumentLineType.Standard).Sum(x => x.NetAmount));
        var discount = RoundMoney(lineResults.Where(x => x.LineType == VelteLio.Domain.DocumentLineType.DocumentDiscount).Sum(x => x.AppliedDiscount));
        var totalNet = RoundMoney(remainingNet.Sum());
        var totalVat = CalculateVat(lines, remainingNet, isVatLiable);
        return new(lineResults, grossNet, discount, totalNet, RoundMoney(totalVat));
    }

    /// <summary>
    /// Each line's VAT is rounded before summing, so the total can differ from applying a rate to
    /// the summed net.
    /// </summary>
    private static decimal CalculateVat(IReadOnlyList<DocumentCalculationLine> lines, IReadOnlyList<decimal> remainingNet, bool isVatLiable)
    {
        if (!isVatLiable) return 0m;
        decimal total = 0;
        for (var i = 0; i < lines.Count; i++)
            if (lines[i].LineType == VelteLio.Domain.DocumentLineType.Standard)
                total += RoundMoney(remainingNet[i] * lines[i].VatRate / 100m);
        return RoundMoney(total);
    }

    /// <summary>
    /// Undefined enum values fall back to Percent.
    /// </summary>
    private static VelteLio.Domain.DiscountType NormalizeDiscountMode(VelteLio.Domain.DiscountType mode)
        => Enum.IsDefined(typeof(VelteLio.Domain.DiscountType), mode) ? mode : VelteLio.Domain.DiscountType.Percent;

    /// <summary>
    /// Largest-remainder split in cents; for example, 10.00 over 33.33 and 66.67 gives raw 3.333
    /// and 6.667, floored 3.33 and 6.66, and the one leftover cent goes to the larger fraction,
    /// giving 3.33 and 6.67.
    /// </summary>
    private static Dictionary<int, decimal> AllocateDiscount(IReadOnlyList<EligibleLine> eligible, decimal eligibleBase, decimal appliedDiscount)
    {
        var result = eligible.ToDictionary(x => x.Index, _ => 0m);
        if (eligible.Count == 0 || eligibleBase <= 0 || appliedDiscount <= 0) return result;
        var shares = eligible.Select(x =>
        {
            var raw = appliedDiscount * x.NetAmount / eligibleBase;
            var floored = Math.Floor(raw * 100m) / 100m;
            return new AllocationShare(x.Index, x.NetAmount, floored, raw - floored);
        }).ToList();
        // A share is capped at the line's net so no line goes below zero.
        foreach (var share in shares) result[share.Index] = Math.Min(share.FlooredAmount, share.NetAmount);
        var remainingCents = (int)Math.Round((appliedDiscount - result.Values.Sum()) * 100m, 0, MidpointRounding.AwayFromZero);
        foreach (var share in shares.OrderByDescending(x => x.Fraction).ThenByDescending(x => x.NetAmount).ThenBy(x => x.Index))
        {
            if (remainingCents <= 0) break;
            // Skips a line that cannot take another cent without exceeding its net.
            if (result[share.Index] + 0.01m > share.NetAmount) continue;
            result[share.Index] += 0.01m;
            remainingCents--;
        }
        // Leftover cents go round the lines by largest net and stop once no line can take more.
        while (remainingCents > 0)
        {
            var adjusted = false;
            foreach (var share in shares.OrderByDescending(x => x.NetAmount).ThenBy(x => x.Index))
            {
                if (remainingCents <= 0) break;
                if (result[share.Index] + 0.01m > share.NetAmount) continue;
                result[share.Index] += 0.01m;
                remainingCents--;
                adjusted = true;
            }
            if (!adjusted) break;
        }
        return result;
    }

    /// <summary>
    /// Two decimals with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// VatRate is a percentage and is divided by 100 wherever it is used.
/// </summary>
public readonly record struct DocumentCalculationLine(
    VelteLio.Domain.DocumentLineType LineType,
    decimal NetAmount,
    decimal VatRate,
    VelteLio.Domain.DiscountType DiscountMode,
    decimal DiscountPercent,
    decimal DiscountAmount);
