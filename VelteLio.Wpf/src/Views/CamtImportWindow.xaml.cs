/*
 * A WPF dialog that previews a bank statement file before booking it. When the window first
 * renders, it asks for a file, builds a preview through the Camt service, and fills the summary
 * and grid. If the picker is cancelled or the preview throws, the dialog closes with a false
 * result. Commit passes the same stored preview object back to the service, reports the counts,
 * and closes with true.
 */
#nullable enable

using VelteLio.Application.Services;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelteLio.Wpf.Views;

public partial class CamtImportWindow : Window
{
    private readonly AppServices _services;
    private CamtImportPreview? _preview;
    /// <summary>
    /// Set on the first ContentRendered event so that a repeated event cannot open the file picker
    /// a second time.
    /// </summary>
    private bool _filePickerOpened;

    public CamtImportWindow(AppServices services)
    {
        ArgumentNullException.ThrowIfNull(services);

        InitializeComponent();
        _services = services;
        // Runs after InitializeComponent, because the named columns and buttons exist only from
        // that point.
        ApplyLocalizedText();
        // The file picker is deferred until the window has rendered, so this window is already on
        // screen as the picker's owner.
        ContentRendered += Window_ContentRendered;
    }

    private void ApplyLocalizedText()
    {
        Title = UiText.T("ImportCamt054PreviewTitle");
        PreviewTitleText.Text = UiText.T("ImportCamt054PreviewTitle");
        CancelButton.Content = UiText.T("Cancel");
        CommitButton.Content = UiText.T("ImportCamt054Confirm");
        DateColumn.Header = UiText.T("Date");
        AmountColumn.Header = UiText.T("Amount");
        CurrencyColumn.Header = UiText.T("Currency");
        ReferenceColumn.Header = UiText.T("PaymentReference");
        InvoiceColumn.Header = UiText.T("InvoiceNo");
        CustomerColumn.Header = UiText.T("Customer");
        OpenColumn.Header = UiText.T("OpenAmount");
        BookedColumn.Header = UiText.T("CamtBookedAmount");
        UnallocatedColumn.Header = UiText.T("CamtUnallocatedAmount");
        StatusColumn.Header = UiText.T("Status");
        ReasonColumn.Header = UiText.T("CamtReason");
        DebtorColumn.Header = UiText.T("CamtDebtor");
        BankReferenceColumn.Header = UiText.T("CamtBankReference");
    }

    private void Window_ContentRendered(object? sender, EventArgs e)
    {
        if (_filePickerOpened)
        {
            return;
        }

        _filePickerOpened = true;
        if (!ChooseAndLoadPreview())
        {
            // Setting DialogResult closes a window shown with ShowDialog, so a cancelled or failed
            // load never leaves an empty preview open.
            DialogResult = false;
        }
    }

    private bool ChooseAndLoadPreview()
    {
        var path = WindowHelpers.ChooseOpenFile(
            this,
            UiText.T("FileFilterCamtXml"),
            title: UiText.T("ImportCamt054Title"));
        // A null path means the user dismissed the picker.
        if (path is null)
        {
            return false;
        }

        try
        {
            // Any exception from reading or matching the file is shown to the user and turns into
            // a false result, which closes the window.
            LoadPreview(_services.Camt.Preview(path));
            return true;
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("ImportCamt054"));
            return false;
        }
    }

    private void LoadPreview(CamtImportPreview preview)
    {
        _preview = preview;
        var format = UiText.T("ImportCamt054PreviewSummary");
        // The summary format takes seven arguments in this order: file name, entry count,
        // bookable, manual review, duplicates, not relevant, and total booked amount.
        var summary = string.Format(
            UiText.Culture,
            format,
            preview.FileName,
            preview.Entries.Count,
            preview.BookableCount,
            preview.ManualReviewCount,
            preview.DuplicateCount,
            preview.NotRelevantCount,
            preview.TotalBookedAmount);
        if (preview.IsDuplicateFile)
        {
            summary += Environment.NewLine + UiText.T("ImportCamt054DuplicateFileWarning");
        }

        SummaryText.Text = summary;
        // A resource reference, rather than a fixed brush, follows later changes to the named
        // brush resource.
        SummaryText.SetResourceReference(
            TextBlock.ForegroundProperty,
            preview.IsDuplicateFile ? "ErrorBrush" : "TextSecondaryBrush");
        // The date uses the value date, falls back to the booking date, and is otherwise empty.
        // Every nullable text becomes an empty string for display.
        Grid.ItemsSource = preview.Entries
            .Select(x => new CamtRow(
                x.ValueDate?.ToString("d", UiText.Culture) ?? x.BookingDate?.ToString("d", UiText.Culture) ?? string.Empty,
                x.Amount,
                x.Currency,
                x.RemittanceReference ?? string.Empty,
                x.MatchedInvoiceNo ?? string.Empty,
                x.MatchedCustomerName ?? string.Empty,
                x.InvoiceOpenAmount,
                x.BookedAmount,
                x.UnallocatedAmount,
                UiText.BankImportStatusLabel(x.Status),
                UiText.CamtReasonLabel(x.StatusReason),
                x.DebtorName ?? string.Empty,
                x.BankReference ?? string.Empty,
                Severity(x.Status)))
            .ToList();
        // Commit is disabled for a duplicate file or an empty statement. A statement with entries
        // but nothing bookable stays enabled and is confirmed in Commit_Click.
        CommitButton.IsEnabled = !preview.IsDuplicateFile && preview.Entries.Count > 0;
        // Preselects the first row; -1 clears the selection when there are no rows.
        Grid.SelectedIndex = Grid.Items.Count > 0 ? 0 : -1;
        if (Grid.SelectedIndex >= 0)
        {
            Grid.ScrollIntoView(Grid.SelectedItem);
        }
    }

    private void Commit_Click(object sender, RoutedEventArgs e)
    {
        if (_preview is null)
        {
            return;
        }

        // When nothing is bookable, the user must confirm. Declining returns and leaves the window
        // open with the preview intact.
        if (_preview.BookableCount == 0
            && !WindowHelpers.Confirm(
                this,
                UiText.T("ImportCamt054NoBookableConfirm"),
                UiText.T("ImportCamt054")))
        {
            return;
        }

        try
        {
            var result = _services.Camt.Commit(_preview);
            // Unmatched and manual-review counts share one placeholder, so the completed text uses
            // eight arguments, {0} through {7}.
            WindowHelpers.Info(
                this,
                string.Format(
                    UiText.Culture,
                    UiText.T("ImportCamt054Completed"),
                    result.TotalEntries,
                    result.BookedEntries,
                    result.PartialEntries,
                    result.OverpaymentEntries,
                    result.DuplicateEntries,
                    result.UnmatchedEntries + result.ManualReviewEntries,
                    result.NotRelevantEntries,
                    result.BookedAmount),
                UiText.T("ImportCamt054"));
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // On failure, DialogResult is not set, so the window stays open with the same preview
            // for another attempt or for Cancel.
            WindowHelpers.Error(this, ex, UiText.T("ImportCamt054"));
        }
    }

    private static string Severity(VelteLio.Domain.BankImportEntryStatus status) =>
        StatusToneMapper.For(status);

    /// <summary>
    /// A display-ready projection of one preview entry. Status and Reason are already localized
    /// labels, and Severity carries the tone string from StatusToneMapper.
    /// </summary>
    private sealed record CamtRow(string Date, decimal Amount, string Currency, string Reference, string Invoice, string Customer,
        decimal Open, decimal Booked, decimal Unallocated, string Status, string Reason, string Debtor, string BankReference, string Severity);
}
