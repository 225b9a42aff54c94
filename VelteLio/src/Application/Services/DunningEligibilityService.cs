/*
 * Decides for each open invoice whether the next dunning level may be issued on a given cutoff
 * date. It returns a candidate that gives either eligibility or the first reason against it.
 * BuildPreview runs this check over all open items, and EvaluateCurrent runs it for one invoice.
 * Both load the level rules and the completed documents from the dunning repository, then pass
 * them to the shared static Evaluate. Evaluate reads no state of its own.
 */
using VelteLio.Application.Services;
using Microsoft.Extensions.Logging;
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services;

public sealed class DunningEligibilityService(IInvoiceRepository invoices, DunningRepository dunning)
{
    private readonly IInvoiceRepository _invoices = invoices;
    private readonly DunningRepository _dunning = dunning;

    public IReadOnlyList<DunningCandidate> BuildPreview(DateOnly cutoffDate)
    {
        // Rules are keyed by level. ToDictionary throws if the repository returns two rules for
        // the same level.
        Dictionary<DunningLevel, DunningLevelRule> rules = _dunning.GetRules().ToDictionary(x => x.Level);
        // Eligible candidates come first, because true sorts above false when descending. Then
        // they are ordered by earliest trigger date and then by invoice number. Completed
        // documents are fetched separately for each invoice.
        return [.. _invoices.GetOpenItems(null)
            .Select(invoice => Evaluate(
                invoice,
                cutoffDate,
                rules,
                _dunning.GetCompletedDocuments(invoice.Id)))
            .OrderByDescending(x => x.IsEligible)
            .ThenBy(x => x.TriggerDate)
            .ThenBy(x => x.Invoice.InvoiceNo)];
    }

    public DunningCandidate EvaluateCurrent(int invoiceId, DateOnly cutoffDate)
    {
        // An unknown id raises an error instead of yielding a candidate.
        Invoice invoice = _invoices.GetById(invoiceId)
            ?? throw new InvalidOperationException(AppText.T("ErrorDunningInvoiceNotFound"));
        return Evaluate(
            invoice,
            cutoffDate,
            _dunning.GetRules().ToDictionary(x => x.Level),
            _dunning.GetCompletedDocuments(invoiceId));
    }

    private static DunningCandidate Evaluate(
        Invoice invoice,
        DateOnly cutoffDate,
        IReadOnlyDictionary<DunningLevel, DunningLevelRule> rules,
        IReadOnlyList<DunningDocument> documents)
    {
        // Die höchste bereits erzeugte Protokollzeile ist der aktuelle Mahnstand.
        DunningLevel currentLevel = documents.Count == 0
            ? DunningLevel.None
            : documents.Max(x => x.Level);
        // The next level is the lowest enabled rule above the current level, capped at
        // SecondReminder. If no rule qualifies, it falls back to the level directly after the
        // current one.
        DunningLevel nextLevel = rules.Values
            .Where(r => r.IsEnabled && r.Level > currentLevel && r.Level <= DunningLevel.SecondReminder)
            .Select(r => r.Level)
            .DefaultIfEmpty(currentLevel + 1)
            .Min();
        rules.TryGetValue(nextLevel, out DunningLevelRule? rule);
        // A missing rule becomes a disabled placeholder, so the IsEnabled check below rejects it.
        rule ??= new DunningLevelRule { Level = nextLevel, Name = nextLevel.ToString(), IsEnabled = false };

        // Timing starts from the payment deadline of the highest-level document, or from the
        // invoice due date when none exists. For example, a due date of the 10th with 14
        // TriggerDays gives a trigger date of the 24th.
        DateOnly basisDate = documents.OrderByDescending(x => x.Level)
            .FirstOrDefault()?.PaymentDeadline ?? invoice.DueDate;
        DateOnly triggerDate = basisDate.AddDays(rule.TriggerDays);
        // The new payment deadline counts from the cutoff date, not from the trigger date.
        DateOnly paymentDeadline = cutoffDate.AddDays(rule.PaymentTermDays);
        decimal openAmount = invoice.OpenAmount;
        string? reason = null;

        // The checks run in a fixed order, and only the first failing one sets the reason.
        if (invoice.Status is InvoiceStatus.Draft or InvoiceStatus.Paid or InvoiceStatus.Cancelled)
        {
            reason = AppText.T("DunningReasonInvoiceNotOpen");
        }
        else if (openAmount < 0.01m)
        {
            reason = AppText.T("DunningReasonNoOpenAmount");
        }
        else if (invoice.DunningBlocked && (invoice.DunningBlockedUntil is null || invoice.DunningBlockedUntil.Value >= cutoffDate))
        {
            reason = string.IsNullOrWhiteSpace(invoice.DunningBlockReason)
                ? AppText.T("DunningReasonBlocked")
                : AppText.Format("DunningReasonBlockedWithReason", invoice.DunningBlockReason);
        }
        else if (invoice.Customer == null
            || string.IsNullOrWhiteSpace(invoice.Customer.Name)
            || string.IsNullOrWhiteSpace(invoice.Customer.Street)
            || string.IsNullOrWhiteSpace(invoice.Customer.PostalCode)
            || string.IsNullOrWhiteSpace(invoice.Customer.City))
        {
            reason = AppText.T("DunningReasonCustomerAddressIncomplete");
        }
        else if (!rule.IsEnabled)
        {
            reason = currentLevel >= DunningLevel.SecondReminder
                ? AppText.T("DunningReasonNoFurtherAutomaticLevel")
                : AppText.T("DunningReasonNextLevelDisabled");
        }
        else if (documents.Any(x => x.Level == nextLevel && x.Status == DunningDocumentStatus.Completed))
        {
            reason = AppText.T("DunningReasonLevelAlreadyCreated");
        }
        else if (cutoffDate < triggerDate)
        {
            // The trigger date is formatted in the UI culture so it matches the surrounding text.
            reason = AppText.Format("DunningReasonDueFrom", triggerDate.ToString("d", UiTextCulture()));
        }

        return new DunningCandidate
        {
            Invoice = invoice,
            Rule = rule,
            CurrentLevel = currentLevel,
            TriggerDate = triggerDate,
            PaymentDeadline = paymentDeadline,
            DaysOverdue = Math.Max(0, cutoffDate.DayNumber - invoice.DueDate.DayNumber),
            OpenAmount = openAmount,
            IsEligible = reason == null,
            Reason = reason
        };
    }

    private static System.Globalization.CultureInfo UiTextCulture()
        => AppText.CurrentCulture;
}

/// <summary>Ergebnis der wiederholten Mahn-PDF-Erzeugung für einen Beleg.</summary>
/// <param name="PdfPath">Pfad der geprüften Mahn-PDF.</param>
/// <param name="OriginalHash">Beim Mahnen hinterlegter Hash oder <c>null</c> bei Altbestand.</param>
/// <param name="RegeneratedHash">Hash der neu erzeugten PDF.</param>
/// <param name="HashMatchesOriginal">
/// <c>true</c>/<c>false</c>, wenn ein Original-Hash vorhanden war;
/// <c>null</c> für Altbestand ohne verlässlichen Vergleichswert.
/// </param>
public sealed record DunningRegenerationResult(
    string PdfPath,
    string? OriginalHash,
    string RegeneratedHash,
    bool? HashMatchesOriginal);
