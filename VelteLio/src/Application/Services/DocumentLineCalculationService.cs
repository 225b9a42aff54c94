/*
 * Recalculates an invoice or a quote. Its lines are sorted by Position and renumbered from 1. Each
 * line is then prepared either as a document-discount line or as a standard line, which
 * LineCalculationService recalculates. The prepared lines are passed to
 * DocumentDiscountCalculationService.Calculate, whose per-line results are written back by index
 * and whose subtotal and VAT become the document totals. Preparation must run before the
 * projection to DocumentCalculationLine, because the projection reads the LineNet and VatRate that
 * preparation sets.
 */
using VelteLio.Application.Services;
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public readonly record struct DocumentCalculationLineResult(
    DocumentLineType LineType,
    DiscountType DiscountMode,
    decimal DiscountPercent,
    decimal DiscountAmount,
    decimal AppliedDiscount,
    decimal LineNet,
    decimal LineVat,
    decimal LineGross);

public readonly record struct DocumentCalculationResult(
    IReadOnlyList<DocumentCalculationLineResult> Lines,
    decimal LinesSubtotalNet,
    decimal DocumentDiscountApplied,
    decimal SubtotalNet,
    decimal VatAmount);

public static class DocumentLineCalculationService
{
    public static void Recalculate(Invoice invoice, bool isVatLiable)
    {
        // OrderBy is stable, so lines sharing a Position keep their stored order before
        // renumbering; positions 5, 2, 9 end up as 1, 2, 3 in the order 2, 5, 9.
        var ordered = invoice.Lines
            .OrderBy(x => x.Position)
            .ToList();

        PrepareStandardAndDiscountLines(ordered, isVatLiable);

        // The callback writes result i into ordered[i], so this relies on the calculation
        // returning its lines in the same order as the input.
        ApplyDocumentCalculation(
            ordered.Select(ToCalculationLine).ToList(),
            (index, result) => Apply(ordered[index], result),
            isVatLiable,
            out var subtotalNet,
            out var vatAmount);

        invoice.Lines = ordered;
        // The overall-discount fields are reset to a zero percent discount on every recalculation,
        // so any discount reaching SubtotalNet comes only through the lines handed to the document
        // calculation.
        invoice.OverallDiscountMode = DiscountType.Percent;
        invoice.OverallDiscountPercent = 0m;
        invoice.OverallDiscountAmount = 0m;
        invoice.OverallDiscountApplied = 0m;
        invoice.SubtotalNet = subtotalNet;
        invoice.VatAmount = vatAmount;
    }

    public static void Recalculate(Quote quote, bool isVatLiable)
    {
        var ordered = quote.Lines
            .OrderBy(x => x.Position)
            .ToList();

        PrepareStandardAndDiscountLines(ordered, isVatLiable);

        ApplyDocumentCalculation(
            ordered.Select(ToCalculationLine).ToList(),
            (index, result) => Apply(ordered[index], result),
            isVatLiable,
            out var subtotalNet,
            out var vatAmount);

        quote.Lines = ordered;
        quote.OverallDiscountMode = DiscountType.Percent;
        quote.OverallDiscountPercent = 0m;
        quote.OverallDiscountAmount = 0m;
        quote.OverallDiscountApplied = 0m;
        quote.SubtotalNet = subtotalNet;
        quote.VatAmount = vatAmount;
    }

    /// <summary>
    /// Rewrites Position to the 1-based index in the sorted list. Discount lines are left to the
    /// document calculation, and all other lines get their own net, VAT and gross.
    /// </summary>
    private static void PrepareStandardAndDiscountLines(
        IReadOnlyList<InvoiceLine> lines,
        bool isVatLiable)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            line.Position = i + 1;
            // Any line type other than DocumentDiscount is treated as Standard from here on.
            line.LineType = NormalizeLineType(line.LineType);

            if (line.LineType == DocumentLineType.DocumentDiscount)
            {
                // Discount lines skip per-line recalculation; their amounts are filled in
                // afterwards by Apply.
                NormalizeDocumentDiscountLine(line);
                continue;
            }

            LineCalculationService.Recalculate(line, isVatLiable);
        }
    }

    private static void PrepareStandardAndDiscountLines(
        IReadOnlyList<QuoteLine> lines,
        bool isVatLiable)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            line.Position = i + 1;
            line.LineType = NormalizeLineType(line.LineType);

            if (line.LineType == DocumentLineType.DocumentDiscount)
            {
                NormalizeDocumentDiscountLine(line);
                continue;
            }

            LineCalculationService.Recalculate(line, isVatLiable);
        }
    }

    private static DocumentLineType NormalizeLineType(DocumentLineType lineType)
    {
        return lineType == DocumentLineType.DocumentDiscount
            ? DocumentLineType.DocumentDiscount
            : DocumentLineType.Standard;
    }

    /// <summary>
    /// Clears product, price and amount data so a discount line brings no net or VAT of its own
    /// into the document calculation. ItemNo falls back to "RABATT" only when it is null or
    /// whitespace.
    /// </summary>
    private static void NormalizeDocumentDiscountLine(InvoiceLine line)
    {
        line.ProductId = null;
        line.ItemNo = string.IsNullOrWhiteSpace(line.ItemNo) ? "RABATT" : line.ItemNo;
        line.Quantity = 1m;
        line.Unit = string.Empty;
        line.UnitPrice = 0m;
        line.VatRate = 0m;
        line.LineNet = 0m;
        line.LineVat = 0m;
        line.LineGross = 0m;
    }

    private static void NormalizeDocumentDiscountLine(QuoteLine line)
    {
        line.ProductId = null;
        line.ItemNo = string.IsNullOrWhiteSpace(line.ItemNo) ? "RABATT" : line.ItemNo;
        line.Quantity = 1m;
        line.Unit = string.Empty;
        line.UnitPrice = 0m;
        line.VatRate = 0m;
        line.LineNet = 0m;
        line.LineVat = 0m;
        line.LineGross = 0m;
    }

    /// <summary>
    /// For standard lines LineNet has just been set by LineCalculationService; for discount lines
    /// it is 0 after normalization.
    /// </summary>
    private static DocumentCalculationLine ToCalculationLine(InvoiceLine line)
    {
        return new DocumentCalculationLine(
            line.LineType,
            line.LineNet,
            line.VatRate,
            line.DiscountMode,
            line.DiscountPercent,
            line.DiscountAmount);
    }

    private static DocumentCalculationLine ToCalculationLine(QuoteLine line)
    {
        return new DocumentCalculationLine(
            line.LineType,
            line.LineNet,
            line.VatRate,
            line.DiscountMode,
            line.DiscountPercent,
            line.DiscountAmount);
    }

    /// <summary>
    /// Only LineType is copied for standard lines, so they keep the amounts from
    /// LineCalculationService. Discount lines take their discount settings and computed net, VAT
    /// and gross from the result.
    /// </summary>
    private static void Apply(InvoiceLine line, DocumentCalculationLineResult result)
    {
        line.LineType = result.LineType;

        if (line.LineType == DocumentLineType.DocumentDiscount)
        {
            line.DiscountMode = result.DiscountMode;
            line.DiscountPercent = result.DiscountPercent;
            line.DiscountAmount = result.DiscountAmount;
            line.LineNet = result.LineNet;
            line.LineVat = result.LineVat;
            line.LineGross = result.LineGross;
        }
    }

    private static void Apply(QuoteLine line, DocumentCalculationLineResult result)
    {
        line.LineType = result.LineType;

        if (line.LineType == DocumentLineType.DocumentDiscount)
        {
            line.DiscountMode = result.DiscountMode;
            line.DiscountPercent = result.DiscountPercent;
            line.DiscountAmount = result.DiscountAmount;
            line.LineNet = result.LineNet;
            line.LineVat = result.LineVat;
            line.LineGross = result.LineGross;
        }
    }

    /// <summary>
    /// The callback lets one loop serve both invoice and quote lines. Each result line is applied
    /// before the totals are copied out.
    /// </summary>
    private static void ApplyDocumentCalculation(
        IReadOnlyList<DocumentCalculationLine> lines,
        Action<int, DocumentCalculationLineResult> apply,
        bool isVatLiable,
        out decimal subtotalNet,
        out decimal vatAmount)
    {
        var result = DocumentDiscountCalculationService.Calculate(lines, isVatLiable);

        for (var i = 0; i < result.Lines.Count; i++)
        {
            apply(i, result.Lines[i]);
        }

        subtotalNet = result.SubtotalNet;
        vatAmount = result.VatAmount;
    }
}
