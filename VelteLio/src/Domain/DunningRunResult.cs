/*
 * Describes the outcome of one dunning run: per-invoice items with amounts, dates, outcome and
 * optional PDF path, and a run summary that derives its counts from those items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelteLio.Domain;

public sealed class DunningRunExecutionItem
{
    public int InvoiceId { get; init; }

    public string InvoiceNo { get; init; } = string.Empty;

    public string CustomerName { get; init; } = string.Empty;

    public string Currency { get; init; } = "CHF";

    public DateOnly? InvoiceDate { get; init; }

    public DateOnly? DueDate { get; init; }

    public DunningLevel Level { get; init; }

    public DateOnly? ReminderDate { get; init; }

    public DateOnly? PaymentDeadline { get; init; }

    public decimal InvoiceAmount { get; init; }

    public decimal PaidAmount { get; init; }

    public decimal OpenAmountBeforeFee { get; init; }

    public decimal Fee { get; init; }

    public decimal TotalDue { get; init; }

    public DunningRunItemResult Result { get; init; }

    public string Reason { get; init; }

    public string? PdfPath { get; init; }
}

public sealed class DunningRunResult
{
    public int RunId { get; init; }

    public DateOnly RunDate { get; init; }

    public string OutputDirectory { get; init; } = string.Empty;

    public IReadOnlyList<DunningRunExecutionItem> Items { get; init; }
        = Array.Empty<DunningRunExecutionItem>();

    /// <summary>
    /// Each count is recomputed from Items on every read, so it always matches the list; an empty
    /// list gives zero for all three.
    /// </summary>
    public int GeneratedCount => Items.Count(x => x.Result == DunningRunItemResult.Created);

    public int SkippedCount => Items.Count(x => x.Result == DunningRunItemResult.Skipped);

    public int ErrorCount => Items.Count(x => x.Result == DunningRunItemResult.Error);

    public string? ReportPath { get; init; }

    public string? ReportError { get; init; }

    /// <summary>
    /// Adds one to the item errors when ReportError holds non-whitespace text, so a failed report
    /// still counts even if every invoice succeeded; two item errors plus a report error give 3.
    /// </summary>
    public int TotalErrorCount =>
        ErrorCount + (string.IsNullOrWhiteSpace(ReportError) ? 0 : 1);
}
