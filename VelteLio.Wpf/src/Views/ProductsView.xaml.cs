/*
 * Shows the current tenant's products in a filterable grid and sends create, edit, delete, import
 * and export actions to the application services. RefreshData reloads every product, inactive ones
 * included, into _all. ApplyFilter then narrows that cached list by activity and search text,
 * wraps each product in a row that marks demo data, rebinds the grid and restores a selection.
 * Each writing action passes through EnsureWritable first. UpdateActionStates reapplies the
 * tenant, read-only and selection rules to buttons and menu items after every reload, selection
 * change or menu opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views
{
    public partial class ProductsView : UserControl, IRefreshableView
    {
        /// <summary>
        /// Widths below this stack the utility area under the main commands;
        /// UpdateResponsiveCommandBar compares the measured width against it.
        /// </summary>
        private const double CompactCommandBarBreakpoint = 850;
        private readonly AppServices _services;
        /// <summary>
        /// Unfiltered cache from the last reload. ApplyFilter works on this list, so search and
        /// activity changes never query the product service again.
        /// </summary>
        private IReadOnlyList<Product> _all = Array.Empty<Product>();

        public ProductsView(AppServices services)
        {
            _services = services;
            InitializeComponent();
            // Runs after InitializeComponent because the named elements it sets are only assigned
            // there.
            ApplyLocalizedText();
            // The grid is still empty here, so there is no selection and Edit and Delete start
            // disabled.
            UpdateActionStates();
        }

        public void RefreshData() => RefreshData(null);

        /// <summary>
        /// preferredProductId lets a caller select a product it just saved. Without one, the
        /// current selection is kept by id, because every reload creates new row objects.
        /// </summary>
        private void RefreshData(int? preferredProductId)
        {
            // Without a tenant nothing is loaded and the grid is cleared, so products from an
            // earlier tenant do not stay visible.
            if (!_services.HasTenant)
            {
                _all = Array.Empty<Product>();
                Grid.ItemsSource = Array.Empty<ProductListRow>();
                UpdateActionStates();
                return;
            }

            // Selected still reads the old rows here, because the grid is only rebound inside
            // ApplyFilter.
            var selectedId = preferredProductId ?? Selected?.Id;
            // Inactive products are always loaded because the activity filter is applied locally
            // in ApplyFilter.
            _all = _services.Products.GetAll(includeInactive: true);
            ApplyFilter(selectedId);
        }

        /// <summary>
        /// Null when nothing is selected or Grid is not yet assigned. The Grid?. guard matters
        /// because handlers can run while InitializeComponent is still building the view.
        /// </summary>
        private Product? Selected => (Grid?.SelectedItem as ProductListRow)?.Product;

        private void ApplyLocalizedText()
        {
            PageTitleText.Text = UiText.T("TabProducts");
            PageSubtitleText.Text = UiText.T("WorkspaceProductsSubtitle");
            NewButtonText.Text = UiText.T("WorkspaceNewProduct") + " ▾";
            EditButtonText.Text = UiText.T("Edit");
            MoreButton.Content = UiText.T("WorkspaceMoreActions") + " ▾";
            ManualCreateMenuItem.Header = UiText.T("ProductCreateManual");
            AiCreateMenuItem.Header = UiText.T("ProductCreateWithAi");
            DeleteMenuItem.Header = UiText.T("Delete");
            ImportMenuItem.Header = UiText.T("ImportExcel");
            ExportMenuItem.Header = UiText.T("ExportExcel");
            SearchBox.ToolTip = UiText.T("WorkspaceProductSearchTip");
            SearchButton.ToolTip = UiText.T("WorkspaceProductSearchTip");
            NewButton.ToolTip = UiText.T("TipProductNew");
            EditButton.ToolTip = UiText.T("TipProductEdit");
            DeleteMenuItem.ToolTip = UiText.T("TipProductDelete");
            ImportMenuItem.ToolTip = UiText.T("TipProductImport");
            ExportMenuItem.ToolTip = UiText.T("TipProductExport");
            FilterButtonText.Text = UiText.T("WorkspaceFilter");
            AllQuickFilter.Content = UiText.T("All");
            ActiveQuickFilter.Content = UiText.T("Active");
            InactiveQuickFilter.Content = UiText.T("WorkspaceInactive");
            FilterAllMenuItem.Header = UiText.T("All");
            FilterActiveMenuItem.Header = UiText.T("Active");
            FilterInactiveMenuItem.Header = UiText.T("WorkspaceInactive");
            AllActivityItem.Content = UiText.T("All");
            ActiveActivityItem.Content = UiText.T("Active");
            InactiveActivityItem.Content = UiText.T("WorkspaceInactive");
            FilterButton.ToolTip = UiText.T("WorkspaceFilter");
            DemoLegendText.Text = UiText.T("DemoDataLegend");
            // Headers are assigned by position, so this order must match the column order in the
            // markup. With fewer than nine columns, the headers stay as declared.
            if (Grid.Columns.Count >= 9)
            {
                Grid.Columns[0].Header = UiText.T("Sku");
                Grid.Columns[1].Header = UiText.T("Name");
                Grid.Columns[2].Header = UiText.T("Active");
                Grid.Columns[3].Header = UiText.T("Unit");
                Grid.Columns[4].Header = UiText.T("Price");
                Grid.Columns[5].Header = UiText.T("VatPercent");
                Grid.Columns[6].Header = UiText.T("DiscountFrom");
                Grid.Columns[7].Header = UiText.T("DiscountType");
                Grid.Columns[8].Header = UiText.T("Discount");
            }

            SyncActivityFilterUi();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // Resyncs the toggle buttons and menu checks before refiltering, so every control
            // shows the same activity state.
            SyncActivityFilterUi();
            ApplyFilter(Selected?.Id);
        }

        private void ActivityQuickFilter_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the activity index as text: 0 for all, 1 for active, 2 for inactive. This
            // matches the switch in ApplyFilter. Senders without a parsable tag are ignored.
            if (sender is not ToggleButton button ||
                button.Tag is not string tag ||
                !int.TryParse(tag, out var activity))
            {
                return;
            }

            SetActivityFilter(activity);
        }

        private void ActivityFilterMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item ||
                item.Tag is not string tag ||
                !int.TryParse(tag, out var activity))
            {
                return;
            }

            SetActivityFilter(activity);
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.ContextMenu is not { } menu)
            {
                return;
            }

            SyncActivityFilterUi();
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// ActivityBox is the single source of truth for the activity filter. The early return
        /// after changing SelectedIndex assumes the box's own change handling then resyncs and
        /// refilters. When the index is unchanged, that is done here instead. For example, clicking
        /// an already checked toggle unchecks it, and the resync checks it again.
        /// </summary>
        private void SetActivityFilter(int activity)
        {
            if (ActivityBox is null)
            {
                return;
            }

            // Out-of-range tags are pulled into range: a tag of 5 becomes 2, and -1 becomes 0.
            var newIndex = Math.Clamp(activity, 0, 2);
            if (ActivityBox.SelectedIndex != newIndex)
            {
                ActivityBox.SelectedIndex = newIndex;
                return;
            }

            SyncActivityFilterUi();
            ApplyFilter(Selected?.Id);
        }

        private void SyncActivityFilterUi()
        {
            // Any missing element makes this a no-op, since it can run before all named elements
            // exist.
            if (ActivityBox is null ||
                AllQuickFilter is null ||
                ActiveQuickFilter is null ||
                InactiveQuickFilter is null ||
                FilterAllMenuItem is null ||
                FilterActiveMenuItem is null ||
                FilterInactiveMenuItem is null)
            {
                return;
            }

            // A SelectedIndex of -1 shows as "All". This matches ApplyFilter, whose default branch
            // keeps every product.
            var index = Math.Clamp(ActivityBox.SelectedIndex, 0, 2);
            AllQuickFilter.IsChecked = index == 0;
            ActiveQuickFilter.IsChecked = index == 1;
            InactiveQuickFilter.IsChecked = index == 2;
            FilterAllMenuItem.IsChecked = index == 0;
            FilterActiveMenuItem.IsChecked = index == 1;
            FilterInactiveMenuItem.IsChecked = index == 2;
        }

        private void ProductsView_Loaded(object sender, RoutedEventArgs e)
        {
            // ActualWidth can be 0 before layout. The width > 0 check then keeps the wide layout.
            UpdateResponsiveCommandBar(ActualWidth);
            SyncActivityFilterUi();
        }

        private void ProductsView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateResponsiveCommandBar(e.NewSize.Width);
        }

        private void UpdateResponsiveCommandBar(double width)
        {
            if (CommandBarRow is null || CommandBarLayout is null || CommandUtilities is null)
            {
                return;
            }

            // Example: at width 700 the bar grows to 116, the second row opens to 50, and the
            // utilities move to row 1, spanning both columns. At width 0 or at 850 and above, the
            // wide layout below applies.
            if (width > 0 && width < CompactCommandBarBreakpoint)
            {
                CommandBarRow.Height = new GridLength(116);
                CommandBarLayout.RowDefinitions[1].Height = new GridLength(50);
                System.Windows.Controls.Grid.SetRow(CommandUtilities, 1);
                System.Windows.Controls.Grid.SetColumn(CommandUtilities, 0);
                System.Windows.Controls.Grid.SetColumnSpan(CommandUtilities, 2);
                // NaN means automatic width, which the Stretch alignment needs in order to fill
                // both columns.
                CommandUtilities.Width = double.NaN;
                CommandUtilities.HorizontalAlignment = HorizontalAlignment.Stretch;
                return;
            }

            // Wide layout: the second row collapses to 0 and the utilities return to row 0, column
            // 1, at a fixed width of 410, aligned right.
            CommandBarRow.Height = new GridLength(72);
            CommandBarLayout.RowDefinitions[1].Height = new GridLength(0);
            System.Windows.Controls.Grid.SetRow(CommandUtilities, 0);
            System.Windows.Controls.Grid.SetColumn(CommandUtilities, 1);
            System.Windows.Controls.Grid.SetColumnSpan(CommandUtilities, 1);
            CommandUtilities.Width = 410;
            CommandUtilities.HorizontalAlignment = HorizontalAlignment.Right;
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter(Selected?.Id);
            SearchBox.Focus();
        }

        private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }

            // Enter reuses the search button path. Marking the event handled keeps the key from
            // being processed further.
            Search_Click(sender, e);
            e.Handled = true;
        }

        private void ApplyFilter(int? preferredProductId = null)
        {
            // Guards against calls made before InitializeComponent has assigned these elements.
            if (Grid is null || SearchBox is null || ActivityBox is null) return;
            var query = SearchBox.Text.Trim();
            var activityIndex = ActivityBox.SelectedIndex;
            // With no tenant an empty set is used, so no row is marked as demo data.
            var demoIds = _services.HasTenant ? _services.DemoData.GetDemoProductIds() : new HashSet<int>();
            // Activity index 1 keeps active products and 2 keeps inactive ones; any other value,
            // including -1, keeps all. An empty query after trimming matches every product.
            var filtered = _all
                .Where(product =>
                    activityIndex switch { 1 => product.IsActive, 2 => !product.IsActive, _ => true })
                .Where(product => query.Length == 0 || MatchesSearch(product, query))
                .Select(product => new ProductListRow(product, demoIds.Contains(product.Id)))
                .ToList();
            // Read before ItemsSource is replaced, while Selected still refers to a row in the old
            // list.
            var selectedId = preferredProductId ?? Selected?.Id;
            Grid.ItemsSource = filtered;
            // Rows are matched by Id because they are new objects on each pass. If the preferred
            // product was filtered out, the first row is selected instead. An empty list leaves no
            // selection.
            var selected = selectedId is null
                ? null
                : filtered.FirstOrDefault(row => row.Id == selectedId.Value);
            selected ??= filtered.FirstOrDefault();
            if (selected is not null)
            {
                Grid.SelectedItem = selected;
                Grid.ScrollIntoView(selected);
            }
            // Runs after the selection is restored, so Edit and Delete reflect the new selection.
            UpdateActionStates();
        }

        /// <summary>
        /// Uses a case-insensitive comparison in the current culture across SKU, NameDe, the stored
        /// description, the description converted by RichTextContent.ToPlainText, and the unit.
        /// Checking the plain-text form lets a query match text that the stored form interrupts
        /// with markup.
        /// </summary>
        private static bool MatchesSearch(Product product, string query) =>
            product.Sku.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            product.NameDe.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            product.DescriptionDe.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            RichTextContent.ToPlainText(product.DescriptionDe).Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            product.Unit.Contains(query, StringComparison.CurrentCultureIgnoreCase);

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // New only opens a menu offering manual or assistant creation; the writable check runs
            // before the menu appears.
            if (!EnsureWritable()) return;
            OpenContextMenu(NewButton);
        }

        private void NewMenu_Opened(object sender, RoutedEventArgs e)
        {
            UpdateActionStates();
        }

        private void ManualNew_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureWritable()) return;
            // The new product starts active, with the localized default unit. It gets the
            // company's default VAT rate only when the company is VAT liable, otherwise 0. Its Id
            // stays 0, so EditProduct loads no translations.
            var company = _services.Company.Get();
            EditProduct(new Product
            {
                Unit = UiText.T("DefaultUnitPiece"),
                VatRate = company.IsVatLiable ? company.DefaultVatRate : 0m,
                IsActive = true
            });
        }

        private async void AiNew_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureWritable()) return;
            // Awaits the whole assistant flow, from model checks through saving.
            await CreateProductWithAssistantAsync();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is null || !EnsureWritable()) return;
            // Reloads from the repository so the dialog edits the stored state rather than the
            // cached copy. It falls back to the row's product if the lookup returns null.
            var fresh = _services.Products.GetById(Selected.Id) ?? Selected;
            EditProduct(fresh);
        }

        private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Goes through Edit_Click, so double-clicking is subject to the same writable checks
            // as the Edit button.
            if (Selected is not null) Edit_Click(sender, e);
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateActionStates();
        }

        private void EditProduct(Product product)
        {
            // Id 0 marks a product that is not yet saved and so has no translations to load.
            var translations = product.Id == 0
                ? Array.Empty<ProductTranslation>()
                : _services.Products.GetTranslations(product.Id);

            // The loop reopens the dialog after a SKU conflict. The dialog is rebuilt from product
            // and the translations entered last. Cancelling ends the loop, and so does any other
            // exception after it is reported.
            while (true)
            {
                // The SkuExists callback lets the dialog check for duplicates itself. The exclude
                // argument keeps a product's own SKU from counting as a duplicate.
                var dialog = new ProductEditWindow(product, translations, (sku, exclude) => _services.Products.SkuExists(sku, exclude))
                {
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                try
                {
                    // Save returns the product's id, which is new for a new product. Translations
                    // are saved after the product because they need that id. The id is then used
                    // to select the saved row after reload.
                    var productId = _services.Products.Save(dialog.Product);
                    _services.Products.SaveTranslations(productId, dialog.Translations);
                    RefreshData(productId);
                    return;
                }
                catch (ProductSkuAlreadyExistsException ex)
                {
                    AppLog.Error(ex, nameof(EditProduct));
                    WindowHelpers.Warning(
                        Window.GetWindow(this),
                        AppText.Format("ProductSkuAlreadyExists", ex.Sku),
                        UiText.T("Validation"));
                    // Carries the user's translations into the next pass so they are not lost with
                    // the closed dialog.
                    translations = dialog.Translations;
                }
                catch (Exception ex)
                {
                    WindowHelpers.Error(Window.GetWindow(this), ex);
                    return;
                }
            }
        }

        private async Task CreateProductWithAssistantAsync()
        {
            var owner = Window.GetWindow(this);
            // Offers setup when the models are missing, then checks again, because the setup
            // window can be closed without installing them.
            if (!AssistantModelFiles.AreInstalled)
            {
                var setup = ThemeMessageBox.Show(owner,
                    UiText.T("ProductAiModelsMissingSetupQuestion"),
                    UiText.T("ProductAiTitle"), MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (setup != MessageBoxResult.Yes) return;
                new AssistantSetupWindow(_services, null) { Owner = owner }.ShowDialog();
                if (!AssistantModelFiles.AreInstalled) return;
            }

            if (!await AssistantFeatureGuard.EnsureReadyAsync(owner, UiText.T("ProductAiTitle"))) return;
            var company = _services.Company.Get();
            var dialog = new ProductAiDraftWindow(
                company.IsVatLiable ? company.DefaultVatRate : 0m,
                (sku, productId) => _services.Products.SkuExists(sku, productId == 0 ? null : productId))
            { Owner = owner };
            // Nothing is saved if the dialog is cancelled or returns no draft.
            if (dialog.ShowDialog() != true || dialog.DraftResult is not { } draft) return;

            // Unlike EditProduct there is a single attempt. A SKU conflict shows a warning and the
            // draft is not reopened.
            try
            {
                var productId = _services.Products.Save(draft.Product);
                _services.Products.SaveTranslations(productId, draft.Translations);
                RefreshData(productId);
            }
            catch (ProductSkuAlreadyExistsException ex)
            {
                AppLog.Error("Saving AI-generated product failed because its SKU already exists.", ex);
                WindowHelpers.Warning(owner, AppText.Format("ProductSkuAlreadyExists", ex.Sku),
                    UiText.T("Validation"));
            }
            catch (Exception ex)
            {
                AppLog.Error("Saving AI-generated product failed.", ex);
                // Other failures are logged and shown as a localized message rather than the
                // exception itself.
                WindowHelpers.Warning(owner, UiText.T("ProductAiSaveFailed"), UiText.T("ProductAiTitle"));
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is null || !EnsureWritable()) return;
            var owner = Window.GetWindow(this);
            if (!WindowHelpers.Confirm(owner, UiText.T("ProductDeleteQuestion"), UiText.T("DeleteTitle"))) return;
            // RefreshData runs without a preferred id. The deleted row is gone, so ApplyFilter
            // selects the first remaining row.
            try { _services.Products.Delete(Selected.Id); RefreshData(); } catch (Exception ex) { WindowHelpers.Error(owner, ex); }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureWritable()) return;
            var owner = Window.GetWindow(this);
            var path = WindowHelpers.ChooseOpenFile(owner, UiText.T("FileFilterExcel"), null, UiText.T("ProductImportTitle"));
            if (path is null) return;
            try
            {
                // The grid is refreshed before the message so imported rows appear even when some
                // rows failed.
                var result = _services.Excel.ImportProducts(path);
                RefreshData();
                // The summary is the result's string form followed by at most the first 10 errors.
                // Any errors turn the message into a warning instead of information.
                var message = result + (result.Errors.Count > 0
                    ? "\n" + string.Join("\n", result.Errors.Take(10))
                    : string.Empty);
                if (result.Errors.Count > 0) WindowHelpers.Warning(owner, message, UiText.T("ImportTitle"));
                else WindowHelpers.Info(owner, message, UiText.T("ImportTitle"));
            }
            catch (Exception ex) { WindowHelpers.Error(owner, ex); }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            // Export needs an open tenant but not write access, so it stays available to read-only
            // tenants. This matches how ExportMenuItem is enabled.
            if (!_services.HasTenant)
            {
                WindowHelpers.Info(owner, UiText.T("OpenTenantRequired"));
                return;
            }

            var path = WindowHelpers.ChooseSaveFile(owner, UiText.T("FileFilterExcel"), UiText.T("ProductExportDefaultFileName"), UiText.T("ProductExportTitle"));
            if (path is null) return;
            try { _services.Excel.ExportProducts(path); } catch (Exception ex) { WindowHelpers.Error(owner, ex); }
        }

        private void More_Click(object sender, RoutedEventArgs e)
        {
            if (!_services.HasTenant) return;
            OpenContextMenu(MoreButton);
        }

        private void MoreMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Re-evaluating on opening keeps the menu items in step with the current selection and
            // read-only state.
            UpdateActionStates();
        }

        /// <summary>
        /// Shared by the New and More buttons to open their menus beneath them. A button without a
        /// context menu does nothing.
        /// </summary>
        private static void OpenContextMenu(Button button)
        {
            if (button.ContextMenu is not { } menu)
            {
                return;
            }

            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void UpdateActionStates()
        {
            // Skipped until these elements exist, since the constructor and selection events can
            // call it early.
            if (NewButton is null || EditButton is null || MoreButton is null)
            {
                return;
            }

            var hasTenant = _services.HasTenant;
            // New, manual, assistant and Import need canWrite. Edit and Delete also need a
            // selection. More and Export only need a tenant.
            var canWrite = hasTenant && !_services.IsReadOnly;
            var hasSelection = Selected is not null;
            NewButton.IsEnabled = canWrite;
            EditButton.IsEnabled = canWrite && hasSelection;
            MoreButton.IsEnabled = hasTenant;

            ManualCreateMenuItem.IsEnabled = canWrite;
            AiCreateMenuItem.IsEnabled = canWrite;
            DeleteMenuItem.IsEnabled = canWrite && hasSelection;
            ImportMenuItem.IsEnabled = canWrite;
            ExportMenuItem.IsEnabled = hasTenant;
        }

        /// <summary>
        /// Handlers such as double-click and Enter can be reached whatever the button states are,
        /// so each writing action checks again and tells the user why it stops. The tenant is
        /// checked first, so with no tenant the read-only message is never shown.
        /// </summary>
        private bool EnsureWritable()
        {
            var owner = Window.GetWindow(this);
            if (!_services.HasTenant)
            {
                WindowHelpers.Info(owner, UiText.T("OpenTenantRequired"));
                return false;
            }

            if (_services.IsReadOnly)
            {
                WindowHelpers.Info(owner, UiText.T("TenantReadOnlyShort"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read-only projection bound by the grid. It pairs a product with its demo flag.
        /// DemoToolTip is null for ordinary rows, so they show no tooltip. DiscountType shows the
        /// amount text only for DiscountType.Amount and the percent text for every other mode.
        /// </summary>
        private sealed class ProductListRow
        {
            public ProductListRow(Product product, bool isDemo)
            {
                Product = product;
                IsDemo = isDemo;
            }

            public Product Product { get; }
            public int Id => Product.Id;
            public bool IsDemo { get; }
            public string? DemoToolTip => IsDemo ? UiText.T("DemoDataRowTooltip") : null;
            public string Sku => Product.Sku;
            public string Name => Product.NameDe;
            public string Unit => Product.Unit;
            public decimal Price => Product.UnitPrice;
            public decimal Vat => Product.VatRate;
            public decimal DiscountFrom => Product.DiscountFromQuantity;
            public string DiscountType => Product.DiscountMode == VelteLio.Domain.DiscountType.Amount
                ? UiText.T("DiscountTypeAmount")
                : UiText.T("DiscountTypePercent");
            public decimal Discount => Product.DiscountValue;
            public bool IsActive => Product.IsActive;
        }
    }
}
