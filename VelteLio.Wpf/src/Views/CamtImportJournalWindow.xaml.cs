/*
 * Shows a journal of bank-statement imports in two grids: recent import batches, and the entries
 * of the batch that is selected. The constructor relabels two columns, fills the batch grid and
 * selects its first row. The selection handler then loads that batch's entries. Both grids bind to
 * private row records built from service results, with null strings replaced by empty ones.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class CamtImportJournalWindow : Window
{
    private readonly AppServices _services;

    public CamtImportJournalWindow(AppServices services)
    {
        InitializeComponent();
        _services = services;
        // Fixed column positions are relabeled only when the grid has that many columns, so a
        // layout with fewer columns keeps its headers.
        if (BatchesGrid.Columns.Count > 3) BatchesGrid.Columns[3].Header = UiText.T("Total");
        if (EntriesGrid.Columns.Count > 8) EntriesGrid.Columns[8].Header = UiText.T("CamtUnallocatedAmount");
        // Asks the service for 100 batches. The Manual column adds manual-review and unmatched
        // entries together, so 2 and 3 show as 5.
        BatchesGrid.ItemsSource = _services.Camt.GetBatches(100).Select(b => new BatchRow(
            b.Id,
            b.ImportedAt,
            b.FileName,
            b.AccountIban ?? string.Empty,
            b.MessageId ?? string.Empty,
            b.TotalEntries,
            b.BookedEntries,
            b.PartialEntries,
            b.OverpaymentEntries,
            b.DuplicateEntries,
            b.ManualReviewEntries + b.UnmatchedEntries,
            b.NotRelevantEntries,
            b.FileHash)).ToList();
        if (BatchesGrid.HasItems) BatchesGrid.SelectedIndex = 0;
    }

    private sealed record BatchRow(int Id, System.DateTime ImportedAt, string File, string Account, string Message, int Total, int Booked, int Partial, int Overpayment, int Duplicate, int Manual, int NotRelevant, string Hash);
    private sealed record EntryRow(string Date, decimal Amount, string Currency, string Reference, string Invoice, decimal Booked, decimal Unallocated, string Status, string StatusTone, string Reason, string Debtor, string BankReference, string Text);

    private void BatchesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no batch selected, the entries grid is cleared rather than left showing the
        // previous batch.
        if (BatchesGrid.SelectedItem is not BatchRow batch) { EntriesGrid.ItemsSource = null; return; }
        // The date prefers the value date and falls back to the booking date. It is empty when
        // both are missing and uses the UI culture's short date format.
        EntriesGrid.ItemsSource = _services.Camt.GetEntries(batch.Id).Select(x => new EntryRow(
            (x.ValueDate ?? x.BookingDate)?.ToString("d", UiText.Culture) ?? string.Empty,
            x.Amount,
            x.Currency,
            x.RemittanceReference ?? string.Empty,
            x.MatchedInvoiceNo ?? string.Empty,
            x.BookedAmount,
            x.UnallocatedAmount,
            UiText.BankImportStatusLabel(x.Status),
            StatusToneMapper.For(x.Status),
            UiText.CamtReasonLabel(x.StatusReason),
            x.DebtorName ?? string.Empty,
            x.BankReference ?? string.Empty,
            x.RemittanceText ?? string.Empty)).ToList();
    }
}
