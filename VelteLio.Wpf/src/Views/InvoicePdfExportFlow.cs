using System.Windows;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Writes an invoice PDF with its QR bill. Once an issued invoice has an archived original, the
/// user chooses between that original and a current copy; the first issued PDF is archived.
/// </summary>
internal static class InvoicePdfExportFlow
{
    public static void Save(Window owner, AppServices services, Invoice invoice, string path, IReadOnlyList<Invoice> quoteInvoices)
    {
        var export = new InvoicePdfExport(services.Invoices, services.InvoicePdf);
        if (export.FindOriginal(invoice) is { } original
            && ThemeMessageBox.Show(
                owner,
                AppText.Format("InvoicePdfOriginalExistsQuestion", original.CreatedAt.ToString("g", UiText.Culture)),
                UiText.T("PdfTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            InvoicePdfExport.SaveOriginal(original, path);
            return;
        }

        // The callers record the PDF creation time once this returns.
        export.SaveCurrent(services.Company.Get(), invoice, path, quoteInvoices, !services.IsReadOnly);
    }
}
