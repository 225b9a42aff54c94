/*
 * Shows invoices with their payment and dunning state in a grid and lets the user filter, search,
 * open the documents produced for an invoice, block or unblock it for dunning, start a dunning
 * run, edit dunning settings and open the output folder. LoadStatus reads all rows from the
 * dunning repository into _rows and maps them to display records with localized text and tone
 * values. ApplyFilter then derives the visible list from _rows, the current _filter and the search
 * text, and selects a preferred invoice again. UpdateActions enables or disables commands from
 * tenant presence, read-only mode and the selection. After each dialog the view reloads with the
 * affected invoice id so that the selection survives.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Controls.Primitives;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using FrameworkElement = System.Windows.FrameworkElement;
namespace VelteLio.Wpf.Views;

public partial class DunningView : System.Windows.Controls.UserControl, IRefreshableView
{
    /// <summary>
    /// Width below which the utilities panel moves to a second row of the command bar; for example
    /// 900 is compact, while 1200 is wide.
    /// </summary>
    private const double CompactCommandBarBreakpoint = 1080;
    private readonly AppServices _services;
    /// <summary>
    /// Every loaded row, before filtering; its count is the total shown in the count text.
    /// </summary>
    private IReadOnlyList<StatusRow> _rows = Array.Empty<StatusRow>();
    /// <summary>
    /// Shared by the quick toggle buttons and the filter menu, so both always show the same filter.
    /// </summary>
    private DunningListFilter _filter = DunningListFilter.All;

    /// <summary>
    /// _services is assigned before InitializeComponent, so handlers raised while the XAML loads
    /// can already use it; no data is loaded here, that happens through RefreshData.
    /// </summary>
    public DunningView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        ApplyLocalizedText();
        UpdateActions();
        UpdateQuickFilterVisuals();
    }

    /// <summary>
    /// Falls back to the application's main window when the control is not yet inside a window, and
    /// throws if neither exists, so every dialog and message has an owner.
    /// </summary>
    private Window OwnerWindow => System.Windows.Window.GetWindow(this) ?? System.Windows.Application.Current?.MainWindow ?? throw new InvalidOperationException(UiText.T("OwnerWindowUnavailable"));
    /// <summary>
    /// Null when nothing is selected, when the selected item is not a StatusRow, or before Grid
    /// exists.
    /// </summary>
    private StatusRow? Selected => Grid?.SelectedItem as StatusRow;

    /// <summary>
    /// Reloads with no preferred id, so LoadStatus keeps whatever invoice is currently selected.
    /// </summary>
    public void RefreshData()
    {
        LoadStatus();
    }

    private void ApplyLocalizedText()
    {
        PageTitleText.Text = UiText.T("TabDunning");
        PageSubtitleText.Text = UiText.T("WorkspaceDunningSubtitle");
        RunButtonText.Text = UiText.T("DunningStartTitle");
        RefreshButtonText.Text = UiText.T("DunningRefresh");
        DocumentsButtonText.Text = UiText.T("DunningShowDocuments");
        BlockButtonText.Text = UiText.T("DunningBlock");
        MoreButtonText.Text = UiText.T("WorkspaceMoreActions");
        FilterButtonText.Text = UiText.T("WorkspaceFilter");
        AllFilterButton.Content = UiText.T("All");
        BlockedFilterButton.Content = UiText.T("WorkspaceBlocked");
        UnblockedFilterButton.Content = UiText.T("WorkspaceUnblocked");
        FilterAllMenuItem.Header = UiText.T("All");
        FilterBlockedMenuItem.Header = UiText.T("WorkspaceBlocked");
        FilterUnblockedMenuItem.Header = UiText.T("WorkspaceUnblocked");
        SettingsMenuItem.Header = UiText.T("WpfSettingsEllipsis");
        OpenFolderMenuItem.Header = UiText.T("DunningOpenOutputDirectory");
        DemoLegendText.Text = UiText.T("DemoDataLegend");
        RunButton.ToolTip = UiText.T("TipDunningStartRun");
        RefreshButton.ToolTip = UiText.T("TipDunningRefreshStatus");
        DocumentsButton.ToolTip = UiText.T("TipDunningShowDocuments");
        BlockButton.ToolTip = UiText.T("TipDunningBlock");
        SearchBox.ToolTip = UiText.T("WorkspaceDunningSearchTip");
        SearchButton.ToolTip = UiText.T("WorkspaceDunningSearchTip");
        FilterButton.ToolTip = UiText.T("WorkspaceFilter");
        SettingsMenuItem.ToolTip = UiText.T("TipDunningSettings");
        OpenFolderMenuItem.ToolTip = UiText.T("TipDunningOpenOutputDirectory");
        // Headers are assigned by position, so the column order in the XAML must match this
        // mapping; with fewer than 12 columns the headers are left as they are.
        if (Grid.Columns.Count >= 12)
        {
            Grid.Columns[0].Header = UiText.T("DunningColumnInvoice");
            Grid.Columns[1].Header = UiText.T("DunningColumnCustomer");
            Grid.Columns[2].Header = UiText.T("DunningColumnPaymentStatus");
            Grid.Columns[3].Header = UiText.T("DunningColumnDunningStatus");
            Grid.Columns[4].Header = UiText.T("DunningColumnOpenAmount");
            Grid.Columns[5].Header = UiText.T("DunningColumnCurrency");
            Grid.Columns[6].Header = UiText.T("DunningColumnNextAction");
            Grid.Columns[7].Header = UiText.T("DunningColumnLastReminder");
            Grid.Columns[8].Header = UiText.T("DunningColumnLastDeadline");
            Grid.Columns[9].Header = UiText.T("DunningColumnDocumentCount");
            Grid.Columns[10].Header = UiText.T("DunningColumnBlocked");
            Grid.Columns[11].Header = UiText.T("DunningColumnBlockReason");
        }
    }


    /// <summary>
    /// Reloads all rows from the repository and passes the invoice to reselect on to ApplyFilter;
    /// the selection is lost when ItemsSource is replaced, so the id must be read first.
    /// </summary>
    private void LoadStatus(int? preferredInvoiceId = null)
    {
        // Without an open tenant the grid is emptied and the commands are disabled; the null
        // checks allow this to run before the named elements exist.
        if (!_services.HasTenant)
        {
            _rows = Array.Empty<StatusRow>();
            if (Grid is not null) Grid.ItemsSource = null;
            if (CountText is not null) CountText.Text = string.Empty;
            UpdateActions();
            return;
        }
        // An explicit preferredInvoiceId wins over the current selection; both may be null, and
        // then no row is reselected.
        var selected = preferredInvoiceId ?? Selected?.InvoiceId;
        try
        {
            // Each repository row becomes a StatusRow carrying localized payment and dunning
            // texts, a tone for each from StatusToneMapper, and a localized Yes or No for the
            // blocked column.
            _rows = _services.DunningRepository.GetStatusRows()
                .Select(x => new StatusRow(x.InvoiceId, x.IsDemo, x.IsBlocked, x.InvoiceNo, x.CustomerName, UiText.Status(x.PaymentStatus), Infrastructure.StatusToneMapper.For(x.PaymentStatus), DunningText.Level(x.DunningLevel), Infrastructure.StatusToneMapper.For(x.DunningLevel), x.ProducedDocumentCount, x.LastReminderDate, x.LastPaymentDeadline, x.NextActionDate, x.OpenAmount, x.Currency, UiText.T(x.IsBlocked ? "Yes" : "No"), x.BlockReason))
                .ToList();
            ApplyFilter(selected);
        }
        catch (Exception ex)
        {
            // Logging errors are swallowed so that the error message box is still shown.
            try { AppLog.Error(ex); } catch { }
            _rows = Array.Empty<StatusRow>();
            Grid.ItemsSource = null;
            CountText.Text = string.Empty;
            UpdateActions();
            WindowHelpers.Error(OwnerWindow, ex, UiText.T("DunningLoadStatusErrorTitle"));
        }
    }


    /// <summary>
    /// Filters _rows by the blocked state, then by the search text, shows the result and selects
    /// preferredInvoiceId when that invoice is still visible.
    /// </summary>
    private void ApplyFilter(int? preferredInvoiceId = null)
    {
        IEnumerable<StatusRow> filtered = _rows;
        filtered = _filter switch
        {
            DunningListFilter.Blocked => filtered.Where(x => x.IsBlocked),
            DunningListFilter.Unblocked => filtered.Where(x => !x.IsBlocked),
            _ => filtered
        };

        // A search made only of spaces counts as no search, so every row passing the blocked
        // filter is shown.
        var search = SearchBox?.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Case-insensitive substring match in the current culture over invoice number,
            // customer, both status texts and block reason; for example "acme" matches customer
            // "ACME AG". A null block reason never matches.
            filtered = filtered.Where(x =>
                x.InvoiceNo.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                x.Customer.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                x.PaymentStatus.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                x.DunningStatus.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                (x.BlockReason?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false));
        }

        var visible = filtered.ToList();
        Grid.ItemsSource = visible;
        // Shows visible rows against the total, for example 3 of 10 when the search hides seven
        // rows.
        CountText.Text = AppText.Format("WpfFilteredCount", visible.Count, _rows.Count);
        // If the preferred invoice was filtered out, nothing is selected and the old selection is
        // gone with the old ItemsSource.
        if (preferredInvoiceId is not null)
        {
            var row = visible.FirstOrDefault(x => x.InvoiceId == preferredInvoiceId.Value);
            if (row is not null)
            {
                Grid.SelectedItem = row;
                Grid.ScrollIntoView(row);
            }
        }
        // Called last because the selection may have changed, which drives the Documents and Block
        // buttons.
        UpdateActions();
    }


    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadStatus();

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        ApplyFilter(Selected?.InvoiceId);
        SearchBox.Focus();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still building the controls, before
        // Grid exists.
        if (Grid is null) return;
        ApplyFilter(Selected?.InvoiceId);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyFilter(Selected?.InvoiceId);
            e.Handled = true;
        }
    }

    private void QuickFilter_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag picks the filter; any tag other than Blocked or Unblocked falls back to
        // All.
        if (sender is not ToggleButton { Tag: string tag }) return;
        _filter = tag switch
        {
            "Blocked" => DunningListFilter.Blocked,
            "Unblocked" => DunningListFilter.Unblocked,
            _ => DunningListFilter.All
        };
        UpdateQuickFilterVisuals();
        ApplyFilter(Selected?.InvoiceId);
    }

    private void UpdateQuickFilterVisuals()
    {
        // Guards against calls made before the toggle buttons are created.
        if (AllFilterButton is null) return;
        AllFilterButton.IsChecked = _filter == DunningListFilter.All;
        BlockedFilterButton.IsChecked = _filter == DunningListFilter.Blocked;
        UnblockedFilterButton.IsChecked = _filter == DunningListFilter.Unblocked;
    }

    private void DunningView_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateResponsiveCommandBar(ActualWidth);
        UpdateQuickFilterVisuals();
    }

    private void DunningView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveCommandBar(e.NewSize.Width);
    }

    private void UpdateResponsiveCommandBar(double width)
    {
        if (CommandBarRow is null || CommandBarLayout is null || CommandUtilities is null) return;
        // A width of 0, as before the first layout pass, counts as wide, so the bar does not flash
        // into compact mode.
        var compact = width > 0 && width < CompactCommandBarBreakpoint;

        CommandBarRow.Height = System.Windows.GridLength.Auto;

        if (compact)
        {
            // Compact mode opens the second row at 50 and stretches the utilities across both
            // columns under the main commands.
            CommandBarLayout.MinHeight = 116;
            CommandBarLayout.RowDefinitions[1].Height = new System.Windows.GridLength(50);
            System.Windows.Controls.Grid.SetRow(CommandUtilities, 1);
            System.Windows.Controls.Grid.SetColumn(CommandUtilities, 0);
            System.Windows.Controls.Grid.SetColumnSpan(CommandUtilities, 2);
            CommandUtilities.Width = double.NaN;
            CommandUtilities.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        }
        else
        {
            // Wide mode collapses the second row to 0 and puts the utilities at a fixed 410 wide,
            // right-aligned in column 1 of the first row.
            CommandBarLayout.MinHeight = 72;
            CommandBarLayout.RowDefinitions[1].Height = new System.Windows.GridLength(0);
            System.Windows.Controls.Grid.SetRow(CommandUtilities, 0);
            System.Windows.Controls.Grid.SetColumn(CommandUtilities, 1);
            System.Windows.Controls.Grid.SetColumnSpan(CommandUtilities, 1);
            CommandUtilities.Width = 410;
            CommandUtilities.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        }
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (FilterButton.ContextMenu is null) return;
        // Opens the menu under the button on a normal click, not just on right click.
        FilterButton.ContextMenu.PlacementTarget = FilterButton;
        FilterButton.ContextMenu.Placement = PlacementMode.Bottom;
        FilterButton.ContextMenu.IsOpen = true;
    }

    private void FilterMenu_Opened(object sender, RoutedEventArgs e)
    {
        foreach (var item in FilterMenu.Items.OfType<MenuItem>())
        {
            var key = item.Tag as string;
            // Checks only the item whose Tag equals FilterKey of the current filter, so the menu
            // tags must use the same strings as FilterMenuItem_Click.
            item.IsChecked = key is not null && key == FilterKey(_filter);
        }
    }

    private void FilterMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string tag }) return;
        _filter = tag switch
        {
            "Blocked" => DunningListFilter.Blocked,
            "Unblocked" => DunningListFilter.Unblocked,
            _ => DunningListFilter.All
        };
        UpdateQuickFilterVisuals();
        ApplyFilter(Selected?.InvoiceId);
    }

    /// <summary>
    /// Reverse of the tag mapping in the click handlers; any filter other than Blocked or Unblocked
    /// maps to "All".
    /// </summary>
    private static string FilterKey(DunningListFilter filter) => filter switch
    {
        DunningListFilter.Blocked => "Blocked",
        DunningListFilter.Unblocked => "Unblocked",
        _ => "All"
    };

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateActions();
    }


    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Acts only when the double click lands inside a data row, so double clicks on headers,
        // scroll bars or empty space are ignored.
        if (e.OriginalSource is not DependencyObject dependencyObject || ItemsControl.ContainerFromElement(Grid, dependencyObject) is not DataGridRow)
            return;
        if (Selected is not null)
            OpenSelectedDocuments();
    }

    private void Documents_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedDocuments();
    }


    private void OpenSelectedDocuments()
    {
        // Without a tenant this returns silently, unlike Block and Run, which show a message
        // through EnsureWritable.
        if (!_services.HasTenant)
            return;
        var row = Selected;
        if (row is null)
        {
            WindowHelpers.Info(OwnerWindow, UiText.T("DunningSelectInvoiceForDocuments"), UiText.T("DunningDocumentTitle"));
            return;
        }
        try
        {
            var window = new DunningDocumentsWindow(_services, row.InvoiceId, row.InvoiceNo) { Owner = OwnerWindow };
            window.ShowDialog();
            // Reloads after the dialog closes whatever its result, keeping this invoice selected,
            // since the dialog may have changed its documents.
            LoadStatus(row.InvoiceId);
        }
        catch (Exception exception)
        {
            WindowHelpers.Error(OwnerWindow, exception, UiText.T("DunningLoadDocumentsErrorTitle"));
        }
    }

    private void Block_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureWritable())
            return;
        var row = Selected;
        if (row is null)
        {
            WindowHelpers.Info(OwnerWindow, UiText.T("DunningSelectInvoiceForBlock"), UiText.T("DunningBlock"));
            return;
        }
        try
        {
            // The invoice is loaded fresh by id; if it no longer exists the action ends without a
            // message.
            var invoice = _services.Invoices.GetById(row.InvoiceId);
            if (invoice is null)
                return;
            var window = new DunningBlockWindow(invoice) { Owner = OwnerWindow };
            if (window.ShowDialog() != true)
                return;

            // The until date is passed only when blocking and the dialog has one; unblocking, or
            // blocking with no limit, passes null.
            _services.Invoices.SetDunningBlock(
                invoice.Id,
                window.IsBlocked,
                window.Reason,
                window.IsBlocked && window.HasUntilDate ? window.BlockedUntil : null);
            LoadStatus(invoice.Id);
        }
        catch (Exception exception)
        {
            WindowHelpers.Error(OwnerWindow, exception, UiText.T("DunningBlock"));
        }
    }


    private void Run_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureWritable())
            return;
        try
        {
            var window = new DunningRunWindow(_services) { Owner = OwnerWindow };
            window.ShowDialog();
            // The selected id is read after the dialog closes, from the grid as it is at that
            // point.
            LoadStatus(Selected?.InvoiceId);
        }
        catch (Exception exception)
        {
            WindowHelpers.Error(OwnerWindow, exception, UiText.T("DunningRunTitle"));
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureWritable()) return;
        try
        {
            var window = new DunningSettingsWindow(_services) { Owner = OwnerWindow };
            // Reloads only when the settings dialog returns true.
            if (window.ShowDialog() == true)
                LoadStatus(Selected?.InvoiceId);
        }
        catch (Exception exception)
        {
            WindowHelpers.Error(OwnerWindow, exception, UiText.T("DunningSettingsTitle"));
        }
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (MoreButton.ContextMenu is null) return;
        MoreButton.ContextMenu.PlacementTarget = MoreButton;
        MoreButton.ContextMenu.Placement = PlacementMode.Bottom;
        MoreButton.ContextMenu.IsOpen = true;
    }

    private void MoreMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Refreshes enabled states before the menu items are shown, since tenant or read-only
        // state may have changed since the last update.
        UpdateActions();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Needs both a tenant and a non-blank tenant path, since the output directory is stored
        // per tenant path.
        if (!_services.HasTenant || string.IsNullOrWhiteSpace(_services.TenantPath)) return;
        try
        {
            var path = _services.Settings.LoadDunningOutputDirectory(_services.TenantPath!);
            if (string.IsNullOrWhiteSpace(path))
            {
                WindowHelpers.Info(OwnerWindow, UiText.T("DunningOutputDirectoryRequired"), UiText.T("DunningSettings"));
                return;
            }
            // Creates the folder if it is missing, so the shell open that follows does not fail on
            // a configured but not yet created path.
            Directory.CreateDirectory(path);
            // UseShellExecute lets the operating system open the folder in its file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(OwnerWindow, ex, UiText.T("DunningOutputDirectory"));
        }
    }

    /// <summary>
    /// Returns true only with an open tenant that is not read-only, and otherwise tells the user
    /// which of the two is missing.
    /// </summary>
    private bool EnsureWritable()
    {
        if (!_services.HasTenant)
        {
            WindowHelpers.Info(OwnerWindow, UiText.T("OpenTenantRequired"), "QR Faktura");
            return false;
        }
        if (_services.IsReadOnly)
        {
            WindowHelpers.Info(OwnerWindow, UiText.T("TenantReadOnlyShort"), "QR Faktura");
            return false;
        }
        return true;
    }

    private void UpdateActions()
    {
        // Guards against calls made before the buttons exist.
        if (RunButton is null) return;
        var hasTenant = _services.HasTenant;
        var selected = Selected is not null;
        // Commands that change data also need write access, while viewing, searching and opening
        // the folder only need a tenant; Documents and Block also need a selected row.
        RunButton.IsEnabled = hasTenant && !_services.IsReadOnly;
        RefreshButton.IsEnabled = hasTenant;
        DocumentsButton.IsEnabled = hasTenant && selected;
        BlockButton.IsEnabled = hasTenant && !_services.IsReadOnly && selected;
        MoreButton.IsEnabled = hasTenant;
        SearchBox.IsEnabled = hasTenant;
        FilterButton.IsEnabled = hasTenant;
        AllFilterButton.IsEnabled = hasTenant;
        BlockedFilterButton.IsEnabled = hasTenant;
        UnblockedFilterButton.IsEnabled = hasTenant;
        Grid.IsEnabled = hasTenant;
        SettingsMenuItem.IsEnabled = hasTenant && !_services.IsReadOnly;
        OpenFolderMenuItem.IsEnabled = hasTenant;
    }

    /// <summary>
    /// Display record for one grid row: texts are already localized and the tone strings come from
    /// StatusToneMapper.
    /// </summary>
    private sealed record StatusRow(int InvoiceId, bool IsDemo, bool IsBlocked, string InvoiceNo, string Customer, string PaymentStatus, string PaymentStatusTone, string DunningStatus, string DunningStatusTone, int ProducedDocumentCount, DateOnly? LastReminderDate, DateOnly? LastPaymentDeadline, DateOnly? NextActionDate, decimal OpenAmount, string Currency, string BlockedText, string? BlockReason)
    {
        /// <summary>
        /// Tooltip shown only for demo rows; null means no tooltip.
        /// </summary>
        public string? DemoToolTip => IsDemo ? UiText.T("DemoDataRowTooltip") : null;
    }

    /// <summary>
    /// Filter on the blocked state, shared by the quick filter buttons and the filter menu.
    /// </summary>
    private enum DunningListFilter
    {
        All,
        Blocked,
        Unblocked
    }
}
