/*
 * Shows the cashbook of one year. Each refresh reads the selected year's rows and summary from the
 * financial repository, wraps every row for the grid and joins the summary figures into one text
 * line. Write actions are new booking by type, edit, cancel and the receipt batch imports; each
 * first checks that a data file is open and writable, then reloads the list once its dialog
 * reports a save. Toolbar states are recomputed after every refresh and every grid selection
 * change. Invoice payment rows are not edited here; their invoice id is passed on through
 * OpenInvoiceRequested. Year closing and the year report need only an open data file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Cashbook of one year: invoice payments and manual bookings with the year's cash-basis summary.
/// </summary>
public partial class FinancesView : UserControl, IRefreshableView
{
    /// <summary>
    /// HasTenant and IsReadOnly are read from this on every action and refresh, so a change of data
    /// file in the host shows here without rebuilding the view.
    /// </summary>
    private readonly AppServices _services;

    public FinancesView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // The current year first, then the nine years before it, ten choices in all, newest at the
        // top.
        YearBox.ItemsSource = Enumerable.Range(0, 10).Select(offset => DateTime.Today.Year - offset).ToArray();
        // Any SelectionChanged this raises is skipped by YearBox_SelectionChanged's IsLoaded
        // check, so the first data load comes from the host calling RefreshData.
        YearBox.SelectedIndex = 0;
        // One menu entry per entry type, in enum order; each lambda captures its own loop value,
        // so every entry opens a booking of its own type.
        foreach (var type in Enum.GetValues<FinancialEntryType>())
        {
            var item = new MenuItem { Header = FinancialUi.EntryTypeLabel(type) };
            item.Click += (_, _) => NewEntry(type);
            NewMenu.Items.Add(item);
        }
        ApplyLocalizedText();
        // No row is selected yet at this point, so Edit and Cancel start disabled.
        UpdateActions();
    }

    /// <summary>
    /// Raised with the invoice of a payment row, which is opened in the invoice section.
    /// </summary>
    internal event Action<int>? OpenInvoiceRequested;

    /// <summary>
    /// Falls back to the current year while the year box has no selection.
    /// </summary>
    private int SelectedYear => YearBox.SelectedItem is int year ? year : DateTime.Today.Year;

    /// <summary>
    /// Null when no row is selected or the selected item is not a cashbook row.
    /// </summary>
    private CashbookListRow? SelectedRow => Grid?.SelectedItem as CashbookListRow;

    /// <summary>
    /// Dialogs are owned by the window holding this view, or by the application's main window when
    /// the view is not inside a window.
    /// </summary>
    private Window OwnerWindow => Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;

    /// <summary>
    /// Without a data file the list and summary are emptied instead of read.
    /// </summary>
    public void RefreshData()
    {
        if (!_services.HasTenant)
        {
            Grid.ItemsSource = Array.Empty<CashbookListRow>();
            SummaryText.Text = string.Empty;
            UpdateActions();
            return;
        }

        try
        {
            var year = SelectedYear;
            // Each repository row is wrapped so the grid binds to localized text columns while the
            // raw row stays available for the actions.
            var rows = _services.FinancialRepository.GetCashbook(year).Select(row => new CashbookListRow(row)).ToList();
            Grid.ItemsSource = rows;
            var summary = _services.FinancialRepository.GetYearSummary(year);
            // Six labelled amounts joined by a middle dot, each written as the summary currency
            // followed by the amount with two decimals in the UI culture; in a culture with a
            // comma group separator, 1234.5 shows as 1,234.50.
            SummaryText.Text = string.Join("   ·   ", new[]
            {
                (UiText.T("FinancialInvoiceIncome"), summary.InvoiceIncome),
                (UiText.T("FinancialOtherIncome"), summary.OtherIncome),
                (UiText.T("FinancialExpenses"), summary.Expenses),
                (UiText.T("FinancialCashBasisResult"), summary.CashBasisResult),
                (UiText.T("FinancialPrivateContributions"), summary.PrivateContributions),
                (UiText.T("FinancialPrivateWithdrawals"), summary.PrivateWithdrawals),
            }.Select(part => $"{part.Item1}: {summary.Currency} {part.Item2.ToString("N2", UiText.Culture)}"));
            // A closed year adds one more part to the end of the same line.
            if (_services.Financial.IsYearClosed(year))
                SummaryText.Text += "   ·   " + UiText.T("FinancialYearClosedShort");
        }
        catch (Exception ex)
        {
            // If the cashbook read fails, the grid keeps its earlier rows; if only the summary
            // read fails, the grid already shows the new rows while the summary text is the one
            // from before.
            AppLog.Error("Cashbook refresh failed in WPF.", ex);
            WindowHelpers.Error(OwnerWindow, ex, UiText.T("TabFinances"));
        }
        // Runs on every path, including after an error, so the buttons match the grid's current
        // selection and data-file state.
        UpdateActions();
    }

    private void ApplyLocalizedText()
    {
        PageTitleText.Text = UiText.T("TabFinances");
        PageSubtitleText.Text = UiText.T("WorkspaceFinancesSubtitle");
        NewButtonText.Text = UiText.T("FinancialEntryCreate") + " ▾";
        EditButtonText.Text = UiText.T("Edit");
        CancelEntryButtonText.Text = UiText.T("FinancialCancelEntry");
        MoreButtonText.Text = UiText.T("WorkspaceMoreActions");
        ExpenseBatchMenuItem.Header = UiText.T("FinancialBatchExpenseTitle");
        IncomeBatchMenuItem.Header = UiText.T("FinancialBatchIncomeTitle");
        YearClosingMenuItem.Header = UiText.T("FinancialYearClosing");
        YearReportMenuItem.Header = UiText.T("FinancialYearReportPdf");
        YearLabel.Text = UiText.T("FinancialYear");
        DemoLegendText.Text = UiText.T("DemoDataLegend");
        // Headers follow the column order in the XAML.
        Grid.Columns[0].Header = UiText.T("Date");
        Grid.Columns[1].Header = UiText.T("FinancialType");
        Grid.Columns[2].Header = UiText.T("FinancialCategory");
        Grid.Columns[3].Header = UiText.T("FinancialCounterparty");
        Grid.Columns[4].Header = UiText.T("Description");
        Grid.Columns[5].Header = UiText.T("FinancialPaymentMethod");
        Grid.Columns[6].Header = UiText.T("Amount");
        Grid.Columns[7].Header = UiText.T("Currency");
        Grid.Columns[8].Header = UiText.T("FinancialAttachments");
        Grid.Columns[9].Header = UiText.T("Status");
    }

    /// <summary>
    /// IsLoaded keeps the year set in the constructor from loading data before the view is shown.
    /// </summary>
    private void YearBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) RefreshData(); }
    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActions();
    /// <summary>
    /// Goes through the same path as the Edit button, so a payment row opens its invoice and a
    /// booking opens its entry.
    /// </summary>
    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Edit_Click(sender, e);

    private void UpdateActions()
    {
        // Guards against calls made before the named controls exist.
        if (EditButton is null)
            return;
        var writable = _services.HasTenant && !_services.IsReadOnly;
        NewButton.IsEnabled = writable;
        // Enabled for any selected row even in read-only mode: payment rows can still open their
        // invoice, and Edit_Click reports read-only for bookings.
        EditButton.IsEnabled = SelectedRow is not null;
        // Only an active manual booking can be cancelled; for example, an invoice payment row or
        // an already cancelled booking leaves the button disabled.
        CancelEntryButton.IsEnabled = writable && SelectedRow is { Row.Source: CashbookSource.FinancialEntry, Row.IsCancelled: false };
        // The More menu needs only a data file; its write items are enabled or disabled each time
        // it opens.
        MoreButton.IsEnabled = _services.HasTenant;
    }

    /// <summary>
    /// Batch imports need write access, while year closing and the year report stay enabled because
    /// their handlers check only for an open data file.
    /// </summary>
    private void MoreMenu_Opened(object sender, RoutedEventArgs e)
    {
        var writable = _services.HasTenant && !_services.IsReadOnly;
        ExpenseBatchMenuItem.IsEnabled = writable;
        IncomeBatchMenuItem.IsEnabled = writable;
    }

    private void New_Click(object sender, RoutedEventArgs e) => OpenMenu(NewButton);
    private void More_Click(object sender, RoutedEventArgs e) => OpenMenu(MoreButton);

    private static void OpenMenu(Button button)
    {
        // A button without a context menu does nothing on click.
        if (button.ContextMenu is not { } menu)
            return;
        // The menu is placed under its button and opened on a left click, since a context menu
        // would otherwise open only on a right click.
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void NewEntry(FinancialEntryType type)
    {
        if (!EnsureWritable()) return;
        // A new unsaved entry of the chosen type goes to the entry dialog; the list reloads only
        // when the dialog returns true.
        if (new FinancialEntryWindow(_services, _services.Financial.CreateNew(type)) { Owner = OwnerWindow }.ShowDialog() == true)
            RefreshData();
    }

    /// <summary>
    /// Payment rows belong to an invoice and are changed there; manual bookings open their entry.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow?.Row is not { } row) return;
        if (row.Source == CashbookSource.InvoicePayment)
        {
            // A payment row without an invoice id does nothing.
            if (row.InvoiceId is { } invoiceId)
                OpenInvoiceRequested?.Invoke(invoiceId);
            return;
        }

        // A booking that the repository no longer returns is skipped without a message.
        if (!EnsureWritable() || _services.FinancialRepository.GetEntry(row.SourceId) is not { } entry) return;
        if (new FinancialEntryWindow(_services, entry) { Owner = OwnerWindow }.ShowDialog() == true)
            RefreshData();
    }

    /// <summary>
    /// Bookings are cancelled with a reason, never deleted; the row stays listed as cancelled.
    /// </summary>
    private void CancelEntry_Click(object sender, RoutedEventArgs e)
    {
        // Checks the selection again at click time with the same conditions the button uses.
        if (SelectedRow?.Row is not { Source: CashbookSource.FinancialEntry, IsCancelled: false } row || !EnsureWritable()) return;
        var prompt = new TextPromptWindow(UiText.T("FinancialCancelEntry"), UiText.T("CancelReason")) { Owner = OwnerWindow };
        // Closing the prompt without confirming leaves the booking unchanged.
        if (prompt.ShowDialog() != true) return;
        try
        {
            // The prompt's text is stored as the cancel reason; when the repository throws, the
            // error is shown and the list is not reloaded.
            _services.FinancialRepository.CancelEntry(row.SourceId, prompt.Value);
            RefreshData();
        }
        catch (Exception ex) { WindowHelpers.Error(OwnerWindow, ex, UiText.T("FinancialCancelEntry")); }
    }

    private void ExpenseBatch_Click(object sender, RoutedEventArgs e) => ImportReceipts(FinancialEntryType.Expense);
    private void IncomeBatch_Click(object sender, RoutedEventArgs e) => ImportReceipts(FinancialEntryType.OtherIncome);

    private void ImportReceipts(FinancialEntryType type)
    {
        if (!EnsureWritable()) return;
        // The import starts at the year shown in the list.
        var window = new FinancialReceiptBatchImportWindow(_services, type, SelectedYear) { Owner = OwnerWindow };
        window.ShowDialog();
        // The reload depends on HasSavedEntries rather than on the dialog result, so entries saved
        // before the window was closed in any way still appear.
        if (window.HasSavedEntries)
            RefreshData();
    }

    private void YearClosing_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.HasTenant) return;
        // Opened with edit rights only outside read-only mode; the list is reloaded whatever the
        // result, so the closed-year marker follows any change made there.
        new FinancialYearClosingWindow(_services, SelectedYear, !_services.IsReadOnly) { Owner = OwnerWindow }.ShowDialog();
        RefreshData();
    }

    private void YearReport_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.HasTenant) return;
        var year = SelectedYear;
        // The suggested file name is formed from the selected year.
        var path = WindowHelpers.ChooseSaveFile(OwnerWindow, UiText.T("FileFilterPdf"),
            AppText.Format("FinancialYearReportFileName", year), UiText.T("FinancialYearReportPdf"));
        if (path is null) return;
        try
        {
            _services.FinancialYearReport.Generate(year, path);
            // The file is opened only after Generate returns; a failure is shown and nothing is
            // opened.
            WindowHelpers.OpenFile(path);
        }
        catch (Exception ex) { WindowHelpers.Error(OwnerWindow, ex, UiText.T("FinancialYearReportPdf")); }
    }

    /// <summary>
    /// Tells the user why and returns false, checking first for a missing data file and then for
    /// read-only mode.
    /// </summary>
    private bool EnsureWritable()
    {
        if (!_services.HasTenant) { WindowHelpers.Info(OwnerWindow, UiText.T("OpenTenantRequired")); return false; }
        if (_services.IsReadOnly) { WindowHelpers.Info(OwnerWindow, UiText.T("ReadOnlyActionDenied")); return false; }
        return true;
    }

    /// <summary>
    /// Grid adapter: raw values pass straight through and localized texts are looked up on each
    /// read, so they follow the language at the time of binding.
    /// </summary>
    private sealed class CashbookListRow(CashbookRow row)
    {
        public CashbookRow Row { get; } = row;
        public bool IsDemo => Row.IsDemo;
        public string? DemoToolTip => IsDemo ? UiText.T("DemoDataRowTooltip") : null;
        public DateOnly Date => Row.Date;
        // Invoice payments are named as in the year report.
        public string Type => Row.Source == CashbookSource.InvoicePayment ? UiText.T("FinancialEntryType_InvoicePayment") : FinancialUi.EntryTypeLabel(Row.DisplayType);
        /// <summary>
        /// FinancialCategory.None shows as an empty cell; every other category reads the text keyed
        /// by "FinancialCategory_" plus the member name.
        /// </summary>
        public string Category => Row.Category == FinancialCategory.None ? string.Empty : UiText.T("FinancialCategory_" + Row.Category);
        public string Counterparty => Row.Counterparty;
        public string Description => Row.Description;
        public string PaymentMethod => FinancialUi.PaymentMethodLabel(Row.PaymentMethod);
        public decimal Amount => Row.Amount;
        public string Currency => Row.Currency;
        public bool HasAttachment => Row.HasAttachment;
        /// <summary>
        /// Only cancelled rows carry a status text; StateTone gives the matching display tone from
        /// the same flag.
        /// </summary>
        public string State => Row.IsCancelled ? UiText.T("FinancialCancelled") : string.Empty;
        public string StateTone => StatusToneMapper.ForFinancialState(Row.IsCancelled);
    }
}
