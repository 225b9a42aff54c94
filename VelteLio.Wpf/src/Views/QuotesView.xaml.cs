/*
 * Lists the quotes of the open data file in a grid, filtered by status and search text, and offers
 * creating, editing, duplicating, billing, final invoicing and deleting from buttons and a menu.
 * RefreshData rebuilds the rows from the quote repository and keeps the previous selection where
 * it can; each action that changes data ends by refreshing, directly or through Edit. Writing
 * actions pass EnsureWritable first, and MoreMenu_Opened reads the selected quote again to enable
 * the menu items. Billing raises OpenInvoiceRequested with the new invoice's id.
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

public partial class QuotesView : UserControl, IRefreshableView
{
    /// <summary>
    /// Source of tenant state, repositories and quote services for every query and action here; it
    /// is also handed to the editor window.
    /// </summary>
    private readonly AppServices _services;

    public QuotesView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // The null entry comes first, so index 0 always means no status filter.
        StatusBox.ItemsSource = new[] { new StatusOption(null, UiText.T("All")) }
            .Concat(Enum.GetValues<QuoteStatus>().Select(status => new StatusOption(status, UiText.QuoteStatusLabel(status))))
            .ToArray();
        // Starts unfiltered; the selection change fires before the view is loaded, so it runs no
        // query.
        StatusBox.SelectedIndex = 0;
        ApplyLocalizedText();
        // No row exists yet, so Edit starts disabled.
        UpdateActions();
    }

    /// <summary>
    /// Raised with the id of an invoice billed from a quote, so the invoice can be opened in its
    /// own section.
    /// </summary>
    internal event Action<int>? OpenInvoiceRequested;

    /// <summary>
    /// ToString supplies the text the combo box shows for each option.
    /// </summary>
    private sealed record StatusOption(QuoteStatus? Value, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// A display-only snapshot; actions look the quote up again by Id rather than trusting these
    /// values.
    /// </summary>
    private sealed record QuoteRow(
        int Id,
        bool IsDemo,
        string QuoteNo,
        string Customer,
        string Title,
        string Status,
        DateOnly Date,
        DateOnly ValidUntil,
        decimal Total,
        string Currency)
    {
        /// <summary>
        /// Null for ordinary rows, so only demo rows get a tooltip.
        /// </summary>
        public string? DemoToolTip => IsDemo ? UiText.T("DemoDataRowTooltip") : null;
    }

    /// <summary>
    /// Null when nothing is selected or the selection is not a QuoteRow.
    /// </summary>
    private QuoteRow? SelectedRow => Grid?.SelectedItem as QuoteRow;

    /// <summary>
    /// Falls back to the application's main window while the view is not inside a window.
    /// </summary>
    private Window OwnerWindow => Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;

    public void RefreshData()
    {
        // Without an open tenant the grid is emptied and no repository is queried.
        if (!_services.HasTenant)
        {
            Grid.ItemsSource = Array.Empty<QuoteRow>();
            UpdateActions();
            return;
        }

        try
        {
            // Taken before ItemsSource is replaced, because replacing it drops the grid's
            // selection.
            var selectedId = SelectedRow?.Id;
            // Blank or whitespace-only text means no search; other text is trimmed, so "  Q-12 "
            // searches for "Q-12".
            var query = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();
            // Rows whose id is in this set are flagged as demo data.
            var demoIds = _services.DemoData.GetDemoQuoteIds();
            var rows = _services.Quotes.GetQuotes((StatusBox.SelectedItem as StatusOption)?.Value, query)
                .Select(q => new QuoteRow(
                    q.Id,
                    demoIds.Contains(q.Id),
                    q.QuoteNo,
                    q.Customer?.Name ?? string.Empty,
                    q.Title ?? string.Empty,
                    UiText.QuoteStatusLabel(q.Status),
                    q.QuoteDate,
                    q.ValidUntil,
                    q.TotalGross,
                    q.Currency))
                .ToList();
            Grid.ItemsSource = rows;
            // With quote 7 selected: if 7 is still listed it is selected again; if the filter
            // removed it, the first row is selected; with no rows nothing is selected.
            var selected = rows.FirstOrDefault(row => row.Id == selectedId) ?? rows.FirstOrDefault();
            if (selected is not null)
            {
                Grid.SelectedItem = selected;
                Grid.ScrollIntoView(selected);
            }
        }
        catch (Exception ex)
        {
            // An exception before ItemsSource is set leaves the previous rows in the grid.
            AppLog.Error("Quote list refresh failed in WPF.", ex);
            WindowHelpers.Error(OwnerWindow, ex, UiText.T("Quote"));
        }
        // Runs after success and failure alike, so the buttons match whatever selection the grid
        // now has.
        UpdateActions();
    }

    private void ApplyLocalizedText()
    {
        PageTitleText.Text = UiText.T("TabQuotes");
        PageSubtitleText.Text = UiText.T("WorkspaceQuotesSubtitle");
        NewButtonText.Text = UiText.T("QuoteCreate");
        EditButtonText.Text = UiText.T("Edit");
        MoreButtonText.Text = UiText.T("WorkspaceMoreActions");
        DuplicateMenuItem.Header = UiText.T("QuoteDuplicate");
        BillMenuItem.Header = UiText.T("QuoteAcceptedBillingTitle");
        FinalInvoiceMenuItem.Header = UiText.T("CreateFinalInvoice");
        DeleteMenuItem.Header = UiText.T("Delete");
        SearchBox.ToolTip = UiText.T("WorkspaceQuoteSearchTip");
        SearchButton.ToolTip = UiText.T("WorkspaceQuoteSearchTip");
        StatusBox.ToolTip = UiText.T("WorkspaceFilter");
        DemoLegendText.Text = UiText.T("DemoDataLegend");
        // Headers follow the column order in the XAML.
        Grid.Columns[0].Header = UiText.T("QuoteNo");
        Grid.Columns[1].Header = UiText.T("Customer");
        Grid.Columns[2].Header = UiText.T("Title");
        Grid.Columns[3].Header = UiText.T("Status");
        Grid.Columns[4].Header = UiText.T("QuoteDate");
        Grid.Columns[5].Header = UiText.T("ValidUntil");
        Grid.Columns[6].Header = UiText.T("Total");
        Grid.Columns[7].Header = UiText.T("Currency");
    }

    /// <summary>
    /// During construction IsLoaded is false, so setting up the filter starts no query.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) RefreshData(); }
    private void StatusBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) RefreshData(); }
    private void Search_Click(object sender, RoutedEventArgs e) { RefreshData(); SearchBox.Focus(); }
    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActions();
    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Edit_Click(sender, e);

    private void UpdateActions()
    {
        // EditButton is null until InitializeComponent has assigned the named elements, so earlier
        // calls do nothing.
        if (EditButton is null)
            return;
        // Edit needs only a selection, because read-only files open the editor read-only; the More
        // items are decided when the menu opens.
        NewButton.IsEnabled = _services.HasTenant && !_services.IsReadOnly;
        EditButton.IsEnabled = SelectedRow is not null;
        MoreButton.IsEnabled = _services.HasTenant;
    }

    private void MoreMenu_Opened(object sender, RoutedEventArgs e)
    {
        var writable = _services.HasTenant && !_services.IsReadOnly;
        // Read again so the status reflects changes made since the list was loaded.
        var quote = SelectedRow is null ? null : _services.Quotes.GetById(SelectedRow.Id);
        DuplicateMenuItem.IsEnabled = writable && quote is not null;
        DeleteMenuItem.IsEnabled = writable && quote is not null;
        // An accepted quote, or one in billing for further down payments, is billed from here once
        // its editor is read-only.
        BillMenuItem.IsEnabled = writable && quote?.Status is QuoteStatus.Accepted or QuoteStatus.InBilling;
        // A final invoice settles a quote whose down payments are already billed.
        FinalInvoiceMenuItem.IsEnabled = writable && quote?.Status == QuoteStatus.InBilling;
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        // Without an attached context menu the button does nothing.
        if (MoreButton.ContextMenu is not { } menu)
            return;
        // The menu is opened by code on a normal click, so it is anchored below the button instead
        // of at the mouse.
        menu.PlacementTarget = MoreButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureWritable()) return;
        var customers = _services.Customers.GetAll();
        // A draft needs a customer; the first one returned by GetAll is used.
        if (customers.Count == 0) { WindowHelpers.Warning(OwnerWindow, UiText.T("PleaseCreateCustomer"), UiText.T("Quote")); return; }
        try { Edit(_services.QuoteService.CreateDraft(customers.First().Id)); }
        catch (Exception exception) { WindowHelpers.Error(OwnerWindow, exception, UiText.T("QuoteCreate")); }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // No writable check here: Edit itself opens the editor read-only when the file is.
        if (SelectedRow is null || !_services.HasTenant) return;
        // A quote removed since the refresh opens nothing.
        if (_services.Quotes.GetById(SelectedRow.Id) is { } quote) Edit(quote);
    }

    /// <summary>
    /// Quotes that are decided or in billing open read-only, as does every quote of a read-only
    /// data file. An invoice billed in the editor is opened afterwards.
    /// </summary>
    private void Edit(Quote quote)
    {
        var readOnly = _services.IsReadOnly || QuoteService.IsLockedForDirectEditing(quote.Status);
        var editor = new QuoteEditorWindow(_services, quote, readOnly, _services.IsReadOnly ? UiText.T("ReadOnlyMode") : null)
        {
            Owner = OwnerWindow
        };
        // Blocks until the editor closes, so the refresh below sees whatever it saved.
        editor.ShowDialog();
        RefreshData();
        if (editor.CreatedInvoice is { } invoice)
            OpenInvoiceRequested?.Invoke(invoice.Id);
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is null || !EnsureWritable()) return;
        try
        {
            if (_services.Quotes.GetById(SelectedRow.Id) is not { } source) return;
            // The copy opens in the editor like any quote, and Edit refreshes the list afterwards.
            Edit(_services.QuoteService.Clone(source));
        }
        catch (Exception exception) { WindowHelpers.Error(OwnerWindow, exception, UiText.T("QuoteDuplicate")); }
    }

    private void Bill_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is null || !EnsureWritable() || _services.Quotes.GetById(SelectedRow.Id) is not { } quote) return;
        var prompt = new QuoteAcceptedBillingWindow { Owner = OwnerWindow };
        // Closing the prompt or choosing Cancel leaves the quote untouched.
        if (prompt.ShowDialog() != true || prompt.Choice == QuoteAcceptedBillingChoice.Cancel) return;
        try
        {
            Invoice invoice;
            if (prompt.Choice == QuoteAcceptedBillingChoice.StandardInvoice)
                invoice = _services.QuoteService.CreateStandardInvoice(quote);
            else
            {
                // The down-payment amount is offered as 30 percent by default; the dialog reports
                // whether the entered value is a percentage.
                var dialog = new AmountPromptWindow(UiText.T("CreateAkontoInvoice"), UiText.T("AkontoPrompt"), isPercent: true, defaultValue: "30") { Owner = OwnerWindow };
                // Cancelling here creates no invoice and skips the refresh.
                if (dialog.ShowDialog() != true) return;
                invoice = _services.QuoteService.CreateAkontoInvoice(quote, dialog.Value, dialog.IsPercent);
            }
            RefreshData();
            OpenInvoiceRequested?.Invoke(invoice.Id);
        }
        catch (Exception exception) { WindowHelpers.Error(OwnerWindow, exception, UiText.T("QuoteAcceptedBillingTitle")); }
    }

    private void FinalInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is null || !EnsureWritable()) return;
        // The user confirms before the quote is read and the final invoice is created.
        if (!WindowHelpers.Confirm(OwnerWindow, UiText.T("QuoteCreateFinalInvoiceQuestion"), UiText.T("CreateFinalInvoice"))) return;
        try
        {
            if (_services.Quotes.GetById(SelectedRow.Id) is not { } quote) return;
            var invoice = _services.QuoteService.CreateFinalInvoice(quote);
            RefreshData();
            OpenInvoiceRequested?.Invoke(invoice.Id);
        }
        catch (Exception exception) { WindowHelpers.Error(OwnerWindow, exception, UiText.T("CreateFinalInvoice")); }
    }

    /// <summary>
    /// Drafts are deleted; other quotes are cancelled by the repository and keep their number.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is null || !EnsureWritable()) return;
        if (!WindowHelpers.Confirm(OwnerWindow, UiText.T("QuoteDeleteQuestion"), UiText.T("DeleteTitle"))) return;
        try
        {
            // Acts on the row's Id directly; the repository decides between deleting and
            // cancelling.
            _services.Quotes.Delete(SelectedRow.Id);
            RefreshData();
        }
        catch (Exception exception) { WindowHelpers.Error(OwnerWindow, exception, UiText.T("DeleteTitle")); }
    }

    /// <summary>
    /// Checks an open tenant first, then write access, and tells the user which check failed.
    /// </summary>
    private bool EnsureWritable()
    {
        if (!_services.HasTenant) { WindowHelpers.Info(OwnerWindow, UiText.T("OpenTenantRequired")); return false; }
        if (_services.IsReadOnly) { WindowHelpers.Info(OwnerWindow, UiText.T("ReadOnlyActionDenied")); return false; }
        return true;
    }
}
