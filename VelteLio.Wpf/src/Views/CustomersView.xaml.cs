/*
 * Customer list page: when a data file is open it loads every customer, including inactive ones,
 * keeps them in _all and filters them by the search box into row objects that flag demo customers
 * for the grid. New, edit, delete and Excel import pass EnsureWritable first; after a change
 * RefreshData reloads and reselects a customer. UpdateActionStates enables the controls from the
 * open-file and read-only state and the selection, and runs again on selection changes, refreshes
 * and menu opening. Service errors are caught and shown through WindowHelpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class CustomersView : UserControl, IRefreshableView
{
    private readonly AppServices _services;
    /// <summary>
    /// The unfiltered list; search filtering works from it without asking the services again.
    /// </summary>
    private IReadOnlyList<Customer> _all = Array.Empty<Customer>();

    public CustomersView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        ApplyLocalizedText();
        // Runs after InitializeComponent so the named buttons exist to be enabled or disabled.
        UpdateActionStates();
    }

    /// <summary>
    /// Without a preferred id, the current selection is kept when it is still listed.
    /// </summary>
    public void RefreshData() => RefreshData(null);

    /// <summary>
    /// Inactive customers are listed too; with no open data file the list is emptied.
    /// </summary>
    private void RefreshData(int? preferredCustomerId)
    {
        // A preferred id, such as the one Save returns, wins over the current selection.
        var selectedId = preferredCustomerId ?? Selected?.Id;
        _all = _services.HasTenant ? _services.Customers.GetAll(includeInactive: true) : Array.Empty<Customer>();
        ApplyFilter(selectedId);
    }

    /// <summary>
    /// Null when no grid exists yet or no row is selected.
    /// </summary>
    private Customer? Selected => (Grid?.SelectedItem as CustomerListRow)?.Customer;

    /// <summary>
    /// Falls back to the main window when the view is not hosted in a window.
    /// </summary>
    private Window OwnerWindow => Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;

    private void ApplyLocalizedText()
    {
        PageTitleText.Text = UiText.T("TabCustomers");
        PageSubtitleText.Text = UiText.T("WorkspaceCustomersSubtitle");
        NewButtonText.Text = UiText.T("WorkspaceNewCustomer");
        EditButtonText.Text = UiText.T("Edit");
        MoreButton.Content = UiText.T("WorkspaceMoreActions") + " ▾";
        DeleteMenuItem.Header = UiText.T("Delete");
        ImportMenuItem.Header = UiText.T("ImportExcel");
        ExportMenuItem.Header = UiText.T("ExportExcel");
        SearchBox.ToolTip = UiText.T("WorkspaceCustomerSearchTip");
        SearchButton.ToolTip = UiText.T("WorkspaceCustomerSearchTip");
        DemoLegendText.Text = UiText.T("DemoDataLegend");
        // Headers follow the column order in the XAML.
        Grid.Columns[0].Header = UiText.T("CustomerNo");
        Grid.Columns[1].Header = UiText.T("Name");
        Grid.Columns[2].Header = UiText.T("ContactPerson");
        Grid.Columns[3].Header = UiText.T("PostalCode");
        Grid.Columns[4].Header = UiText.T("City");
        Grid.Columns[5].Header = UiText.T("Email");
        Grid.Columns[6].Header = UiText.T("Phone");
        Grid.Columns[7].Header = UiText.T("Active");
    }

    /// <summary>
    /// Every keystroke refilters and tries to keep the current selection.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter(Selected?.Id);

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        ApplyFilter(Selected?.Id);
        SearchBox.Focus();
    }

    /// <summary>
    /// Keeps the given customer selected if it is still listed, else selects the first row.
    /// </summary>
    private void ApplyFilter(int? selectedId)
    {
        // Named elements can be null if this runs before InitializeComponent has assigned them.
        if (Grid is null || SearchBox is null)
            return;

        var query = SearchBox.Text.Trim();
        // Demo ids are only looked up when a data file is open.
        var demoIds = _services.HasTenant ? _services.DemoData.GetDemoCustomerIds() : new HashSet<int>();
        var rows = _all
            .Where(customer => query.Length == 0 || MatchesSearch(customer, query))
            .Select(customer => new CustomerListRow(customer, demoIds.Contains(customer.Id)))
            .ToList();
        Grid.ItemsSource = rows;
        // If customer 7 was selected but the filter hides it, the first remaining row is selected;
        // with no rows, nothing is set.
        var selected = rows.FirstOrDefault(row => row.Customer.Id == selectedId) ?? rows.FirstOrDefault();
        if (selected is not null)
        {
            Grid.SelectedItem = selected;
            Grid.ScrollIntoView(selected);
        }
        // Button states are recomputed because the list and selection may have changed.
        UpdateActionStates();
    }

    /// <summary>
    /// Matches a case-insensitive substring in any of six fields, so "ber" finds the city "Berlin";
    /// phone is not searched, and null fields never match.
    /// </summary>
    private static bool MatchesSearch(Customer customer, string query) =>
        new[] { customer.CustomerNo, customer.Name, customer.ContactPerson, customer.City, customer.PostalCode, customer.Email }
            .Any(value => value?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureWritable()) return;
        // A new customer starts active and with the next free number from the customer service.
        EditCustomer(new Customer { CustomerNo = _services.Customers.NextCustomerNo(), IsActive = true });
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is null || !EnsureWritable()) return;
        // The edit uses a fresh copy from the service, falling back to the row's copy when none is
        // found.
        EditCustomer(_services.Customers.GetById(Selected.Id) ?? Selected);
    }

    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with nothing selected does nothing.
        if (Selected is not null) Edit_Click(sender, e);
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActionStates();

    private void EditCustomer(Customer customer)
    {
        // The number check leaves out the customer being edited, so keeping its own number passes.
        var dialog = new CustomerEditWindow(customer, (number, exclude) => _services.Customers.CustomerNoExists(number, exclude))
        {
            Owner = OwnerWindow
        };
        // Cancelling the dialog saves nothing.
        if (dialog.ShowDialog() != true) return;
        // The id returned by Save is passed as the preferred id, so the saved customer ends up
        // selected.
        try { RefreshData(_services.Customers.Save(dialog.Customer)); }
        catch (Exception ex) { WindowHelpers.Error(OwnerWindow, ex); }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is null || !EnsureWritable()) return;
        if (!WindowHelpers.Confirm(OwnerWindow, UiText.T("CustomerDeleteQuestion"), UiText.T("DeleteTitle"))) return;
        // The deleted customer is no longer listed, so the refresh selects the first row.
        try { _services.Customers.Delete(Selected.Id); RefreshData(); }
        catch (Exception ex) { WindowHelpers.Error(OwnerWindow, ex); }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureWritable()) return;
        var path = WindowHelpers.ChooseOpenFile(OwnerWindow, UiText.T("FileFilterExcel"), null, UiText.T("CustomerImportTitle"));
        if (path is null) return;
        try
        {
            var result = _services.Excel.ImportCustomers(path);
            // The grid is refreshed before the summary appears, so imported rows are already
            // visible behind it.
            RefreshData();
            // As for products, only the first ten errors are listed below the summary.
            var message = result + (result.Errors.Count > 0 ? "\n" + string.Join("\n", result.Errors.Take(10)) : string.Empty);
            // Any row error turns the summary into a warning; otherwise it is shown as
            // information.
            if (result.Errors.Count > 0) WindowHelpers.Warning(OwnerWindow, message, UiText.T("ImportTitle"));
            else WindowHelpers.Info(OwnerWindow, message, UiText.T("ImportTitle"));
        }
        catch (Exception ex) { WindowHelpers.Error(OwnerWindow, ex); }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Export only needs an open data file; a read-only one is enough.
        if (!_services.HasTenant)
        {
            WindowHelpers.Info(OwnerWindow, UiText.T("OpenTenantRequired"));
            return;
        }

        var path = WindowHelpers.ChooseSaveFile(OwnerWindow, UiText.T("FileFilterExcel"), UiText.T("CustomerExportDefaultFileName"), UiText.T("CustomerExportTitle"));
        if (path is null) return;
        try { _services.Excel.ExportCustomers(path); }
        catch (Exception ex) { WindowHelpers.Error(OwnerWindow, ex); }
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        // The context menu is opened by a plain click and placed below the button.
        if (!_services.HasTenant || MoreButton.ContextMenu is not { } menu) return;
        menu.PlacementTarget = MoreButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void MoreMenu_Opened(object sender, RoutedEventArgs e) => UpdateActionStates();

    /// <summary>
    /// Changes need an open, writable data file; the More menu and export only an open one.
    /// </summary>
    private void UpdateActionStates()
    {
        if (NewButton is null || EditButton is null || MoreButton is null)
            return;

        var hasTenant = _services.HasTenant;
        var canWrite = hasTenant && !_services.IsReadOnly;
        NewButton.IsEnabled = canWrite;
        EditButton.IsEnabled = canWrite && Selected is not null;
        MoreButton.IsEnabled = hasTenant;
        DeleteMenuItem.IsEnabled = canWrite && Selected is not null;
        ImportMenuItem.IsEnabled = canWrite;
        ExportMenuItem.IsEnabled = hasTenant;
    }

    /// <summary>
    /// Tells the user why a change is refused and returns false.
    /// </summary>
    private bool EnsureWritable()
    {
        if (!_services.HasTenant)
        {
            WindowHelpers.Info(OwnerWindow, UiText.T("OpenTenantRequired"));
            return false;
        }

        if (_services.IsReadOnly)
        {
            WindowHelpers.Info(OwnerWindow, UiText.T("TenantReadOnlyShort"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Flattens a customer into bindable columns; DemoToolTip is null for non-demo rows.
    /// </summary>
    private sealed class CustomerListRow(Customer customer, bool isDemo)
    {
        public Customer Customer { get; } = customer;
        public bool IsDemo { get; } = isDemo;
        public string? DemoToolTip => IsDemo ? UiText.T("DemoDataRowTooltip") : null;
        public string CustomerNo => Customer.CustomerNo;
        public string Name => Customer.Name;
        public string ContactPerson => Customer.ContactPerson;
        public string PostalCode => Customer.PostalCode;
        public string City => Customer.City;
        public string? Email => Customer.Email;
        public string? Phone => Customer.Phone;
        public bool IsActive => Customer.IsActive;
    }
}
