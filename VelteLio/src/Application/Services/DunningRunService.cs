/*
 * Processes each distinct invoice independently inside one run record. An eligible invoice has its
 * document reserved, its PDF rendered to a temporary file, hashed and moved into place, and the
 * document marked complete. Any exception marks the reserved document failed, if there is one, and
 * records an error item. Record persists each run item as it builds the report row, so all items
 * are stored before the run is completed, audited and the report is attempted. A report failure is
 * returned as ReportError and does not undo the run.
 */
using System.Security.Cryptography;
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services;

/// <summary>
/// Runs a dunning run over the selected invoices: each eligible invoice gets its reminder PDF
/// (written from an immutable snapshot and recorded with its hash), every invoice gets a run item,
/// and the run ends with a PDF report. One failing invoice does not stop the others.
/// </summary>
public sealed class DunningRunService
{
    private readonly ICompanyProfileRepository _company;
    private readonly IInvoiceRepository _invoices;
    private readonly DunningRepository _dunning;
    private readonly DunningEligibilityService _eligibility;
    private readonly DunningPdfService _pdf;
    private readonly DunningReportService _report;
    private readonly IAuditLogRepository _audit;

    public DunningRunService(
        ICompanyProfileRepository company,
        IInvoiceRepository invoices,
        DunningRepository dunning,
        DunningEligibilityService eligibility,
        DunningPdfService pdf,
        DunningReportService report,
        IAuditLogRepository audit)
    {
        _company = company;
        _invoices = invoices;
        _dunning = dunning;
        _eligibility = eligibility;
        _pdf = pdf;
        _report = report;
        _audit = audit;
    }

    /// <summary>
    /// The output path is made absolute before it is stored with the run, and duplicate invoice IDs
    /// are handled once.
    /// </summary>
    public DunningRunResult Execute(DateOnly runDate, IReadOnlyCollection<int> invoiceIds, string outputDirectory)
    {
        ArgumentNullException.ThrowIfNull(invoiceIds);
        outputDirectory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(outputDirectory);
        var company = _company.Get();
        // The run is created before any invoice, so every item and document can refer to runId.
        var runId = _dunning.CreateRun(runDate, outputDirectory);
        var items = new List<DunningRunExecutionItem>();

        foreach (var invoiceId in invoiceIds.Distinct())
        {
            DunningCandidate? candidate = null;
            int? documentId = null;
            try
            {
                candidate = _eligibility.EvaluateCurrent(invoiceId, runDate);
                if (!candidate.IsEligible)
                {
                    // An ineligible invoice gets a Skipped item with the eligibility reason, and
                    // no document is reserved.
                    items.Add(Record(runId, invoiceId, candidate, DunningRunItemResult.Skipped, candidate.Reason, null, null));
                    continue;
                }

                var invoice = candidate.Invoice;
                // The name holds the run date, invoice number, numeric level and level name. A
                // character such as "/" in an invoice number becomes "_".
                var fileName = SafeFileName($"{runDate:yyyy_MM_dd}_{invoice.InvoiceNo}_{(int)candidate.Rule.Level}_{candidate.Rule.Level}.pdf");
                var snapshot = _pdf.CreateSnapshot(company, invoice, candidate, runDate, fileName);
                var reservation = _dunning.ReserveDocument(runId, invoice, candidate, fileName, snapshot);
                documentId = reservation.DocumentId;
                // A document that is complete or still in progress for this invoice is not
                // rendered again. The item still points to that document.
                if (reservation.AlreadyCompleted || reservation.InProgress)
                {
                    items.Add(Record(runId, invoiceId, candidate, DunningRunItemResult.Skipped, AppText.T("DunningReasonLevelAlreadyCreated"), documentId, null));
                    continue;
                }

                var targetPath = Path.Combine(outputDirectory, fileName);
                // The temporary name is in the same folder, hidden by the leading dot and unique
                // by a GUID, so parallel writers do not collide and the move stays in one
                // directory.
                var temporaryPath = Path.Combine(outputDirectory, $".{fileName}.{Guid.NewGuid():N}.tmp");
                try
                {
                    _pdf.Generate(snapshot, temporaryPath);
                    // The hash is taken from the temporary file before the move, so it describes
                    // the file placed at the target.
                    var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(temporaryPath)));
                    File.Move(temporaryPath, targetPath, overwrite: true);
                    // If completion throws after the move, the PDF remains on disk while the catch
                    // marks the document failed.
                    _dunning.CompleteDocument(reservation.DocumentId, runId, hash);
                }
                finally
                {
                    // After a successful move the temporary file no longer exists. This only
                    // cleans up after a failure.
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
                items.Add(Record(runId, invoiceId, candidate, DunningRunItemResult.Created, null, documentId, targetPath));
            }
            catch (Exception ex)
            {
                AppLog.Error($"Dunning run {runId}: invoice {invoiceId} failed.", ex);
                // documentId is set only after reservation, so a failure during eligibility or
                // snapshot creation records an error without a document. candidate can then be
                // null.
                if (documentId.HasValue) _dunning.FailDocument(documentId.Value, runId, ex.Message);
                items.Add(Record(runId, invoiceId, candidate, DunningRunItemResult.Error, ex.Message, documentId, null));
            }
        }

        var generated = items.Count(x => x.Result == DunningRunItemResult.Created);
        var skipped = items.Count(x => x.Result == DunningRunItemResult.Skipped);
        var errors = items.Count(x => x.Result == DunningRunItemResult.Error);
        // The counts come from the recorded items, so they always add up to the number of distinct
        // invoices.
        _dunning.CompleteRun(runId, generated, skipped, errors);
        _audit.Add("DunningRun", runId, "Executed", $"Generated={generated}; Skipped={skipped}; Errors={errors}");

        string? reportPath = null;
        string? reportError = null;
        try
        {
            reportPath = _report.GeneratePdf(runDate, outputDirectory, company, items);
        }
        catch (Exception ex)
        {
            AppLog.Error("Dunning run report could not be written.", ex);
            reportError = ex.Message;
        }

        return new DunningRunResult
        {
            RunId = runId,
            RunDate = runDate,
            OutputDirectory = outputDirectory,
            Items = items,
            ReportPath = reportPath,
            ReportError = reportError
        };
    }

    /// <summary>
    /// Besides building the report row, this stores the run item in the repository.
    /// </summary>
    private DunningRunExecutionItem Record(
        int runId,
        int invoiceId,
        DunningCandidate? candidate,
        DunningRunItemResult result,
        string? reason,
        int? documentId,
        string? pdfPath)
    {
        var level = candidate?.Rule.Level ?? DunningLevel.None;
        _dunning.AddRunItem(runId, invoiceId, level, result, reason, documentId);
        // Without a candidate, the invoice is loaded again so the report can still show its number
        // and customer.
        var invoice = candidate?.Invoice ?? _invoices.GetById(invoiceId);
        // Only Created items carry a fee, and Created is reached only with a candidate.
        var fee = result == DunningRunItemResult.Created ? candidate!.Rule.Fee : 0m;
        var open = candidate?.OpenAmount ?? invoice?.OpenAmount ?? 0m;
        return new DunningRunExecutionItem
        {
            InvoiceId = invoiceId,
            InvoiceNo = invoice?.InvoiceNo ?? string.Empty,
            CustomerName = invoice?.Customer?.Name ?? string.Empty,
            Currency = invoice?.Currency ?? "CHF",
            InvoiceDate = invoice?.InvoiceDate,
            DueDate = invoice?.DueDate,
            Level = level,
            ReminderDate = result == DunningRunItemResult.Created ? candidate!.PaymentDeadline.AddDays(-candidate.Rule.PaymentTermDays) : null,
            PaymentDeadline = result == DunningRunItemResult.Created ? candidate!.PaymentDeadline : null,
            InvoiceAmount = invoice?.TotalGross ?? 0m,
            PaidAmount = invoice?.PaidAmount ?? 0m,
            OpenAmountBeforeFee = open,
            Fee = fee,
            TotalDue = open + fee,
            Result = result,
            Reason = reason ?? string.Empty,
            PdfPath = pdfPath
        };
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes an underscore.
    /// </summary>
    private static string SafeFileName(string value)
        => string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
}
