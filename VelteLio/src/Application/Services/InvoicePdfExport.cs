/*
 * Writes invoice PDFs and keeps the first PDF of an issued invoice in the repository as its
 * original. SaveCurrent renders the PDF and stores its bytes when no original exists yet, canWrite
 * is set and the invoice is issued. SaveOriginal writes stored original bytes back to a file.
 */
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;
using System.Collections.Generic;

namespace VelteLio.Application.Services;

public sealed class InvoicePdfExport
{
    private readonly IInvoiceRepository _invoices;
    private readonly InvoicePdfService _pdf;
    public InvoicePdfExport(IInvoiceRepository invoices, InvoicePdfService pdf) { _invoices = invoices; _pdf = pdf; }
    /// <summary>
    /// Unsaved invoices, with Id 0 or less, are never treated as issued.
    /// </summary>
    public static bool IsIssued(Invoice invoice) => invoice.Id > 0 && invoice.Status is InvoiceStatus.Sent or InvoiceStatus.FirstReminder or InvoiceStatus.SecondReminder or InvoiceStatus.Collection or InvoiceStatus.Paid or InvoiceStatus.PartiallyPaid;
    public InvoicePdfOriginal? FindOriginal(Invoice invoice) => invoice.Id <= 0 ? null : _invoices.GetOriginalPdf(invoice.Id);
    public static void SaveOriginal(InvoicePdfOriginal original, string outputPath)
    {
        var fullPath = Path.GetFullPath(outputPath);
        // The temporary file sits in the target directory with a leading dot, and the move then
        // replaces any existing target.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(fullPath)!, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try { File.WriteAllBytes(temporaryPath, original.Pdf); File.Move(temporaryPath, fullPath, true); }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
    public void SaveCurrent(CompanyProfile company, Invoice invoice, string outputPath, IReadOnlyList<Invoice> relatedQuoteInvoices, bool canWrite)
    {
        var original = FindOriginal(invoice);
        // Today's date is passed only when an original already exists; otherwise null is passed.
        _pdf.Generate(company, invoice, outputPath, relatedQuoteInvoices, original is null ? null : DateOnly.FromDateTime(DateTime.Today));
        // The bytes archived are those of the file just written, stamped with local time.
        if (original is null && canWrite && IsIssued(invoice)) _invoices.ArchiveOriginalPdf(invoice.Id, File.ReadAllBytes(outputPath), DateTime.Now);
    }
}
