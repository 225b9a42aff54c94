/*
 * Computes two display totals for a quote or invoice: the subtotal before discounts and the sum of
 * line discounts. Both public entry points pass their line list to one generic method. That method
 * maps each QuoteLine or InvoiceLine to a common input record, skips every non-standard line, and
 * asks LineCalculationService for each line's applied discount. Rounding is to two places, with
 * midpoints rounded away from zero.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public static class DocumentSummaryPresentationService
{
    public static DocumentSummaryPresentationResult CalculateForQuote(Quote quote)
        => Calculate(quote.Lines);

    public static DocumentSummaryPresentationResult CalculateForInvoice(Invoice invoice)
        => Calculate(invoice.Lines);

    private static DocumentSummaryPresentationResult Calculate<TLine>(
        IReadOnlyList<TLine> lines) where TLine : class
    {
        decimal subtotal = 0m;
        decimal lineDiscountTotal = 0m;

        foreach (var sourceLine in lines)
        {
            // The generic constraint accepts any class, but only QuoteLine and InvoiceLine are
            // mapped. Any other element type throws ArgumentOutOfRangeException.
            var line = sourceLine switch
            {
                QuoteLine quoteLine => new DocumentCalculationLineInput(
                    quoteLine.LineType,
                    quoteLine.Quantity,
                    quoteLine.UnitPrice,
                    quoteLine.DiscountMode,
                    quoteLine.DiscountPercent,
                    quoteLine.DiscountAmount),
                InvoiceLine invoiceLine => new DocumentCalculationLineInput(
                    invoiceLine.LineType,
                    invoiceLine.Quantity,
                    invoiceLine.UnitPrice,
                    invoiceLine.DiscountMode,
                    invoiceLine.DiscountPercent,
                    invoiceLine.DiscountAmount),
                _ => throw new ArgumentOutOfRangeException(nameof(lines))
            };

            // Only Standard lines count, so document-discount and any other line types add nothing
            // to either total.
            if (line.LineType != DocumentLineType.Standard) continue;

            // Each line product is rounded before it is summed. For example, 3 × 0.335 = 1.005
            // adds 1.01, so the sum can differ from rounding the raw total once.
            subtotal += Round(line.Quantity * line.UnitPrice);
            var result = LineCalculationService.Calculate(
                line.Quantity,
                line.UnitPrice,
                line.DiscountMode,
                line.DiscountPercent,
                line.DiscountAmount);
            // Discounts are added as LineCalculationService returns them, without rounding here.
            lineDiscountTotal += result.AppliedDiscountAmount;
        }

        // The subtotal terms already have two places, so rounding the subtotal leaves it
        // unchanged. The discount total is rounded only here, once.
        return new DocumentSummaryPresentationResult(
            Round(subtotal),
            Round(lineDiscountTotal));
    }

    private static decimal Round(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private readonly record struct DocumentCalculationLineInput(
        DocumentLineType LineType,
        decimal Quantity,
        decimal UnitPrice,
        DiscountType DiscountMode,
        decimal DiscountPercent,
        decimal DiscountAmount);
}

public readonly record struct DocumentSummaryPresentationResult(
    decimal SubtotalBeforeDiscount,
    decimal LineDiscountTotal);
