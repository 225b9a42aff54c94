/*
 * Lists the open tenant's invoices in a grid and sends each user action on them to the dialogs and
 * services in the shared AppServices. Those actions are filtering, editing, PDF export, status
 * changes, payments, cancellation, reference lookup and bank-file import. The filter state lives
 * in _statusFilter and _openItemsOnly. The quick toggle buttons, the status combo box and the
 * filter menu each write those two fields, and SyncStatusFilterUi then redraws all three from
 * them. RefreshData builds display rows from invoices, dunning rows and demo ids, keeps the
 * previous selection where it can, and ends with UpdateActions to enable the command buttons. Most
 * dialog actions call RefreshData once their dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views
{
    public partial class InvoicesView : UserControl, IRefreshableView
    {
        /// <summary>
        /// Widths above zero and below this value switch the command bar to its two-row compact
        /// layout. A width of zero counts as not yet measured and keeps the wide layout.
        /// </summary>
        private const double CompactCommandBarBreakpoint = 1080;

        /// <summary>
        /// Shared service hub that supplies tenant presence, read-only mode and every repository
        /// and service the actions use.
        /// </summary>
        private readonly AppServices _services;
        /// <summary>
        /// Null means no status restriction. Every path that turns on _openItemsOnly also sets this
        /// to null.
        /// </summary>
        private InvoiceStatus? _statusFilter;
        /// <summary>
        /// When true, RefreshData calls GetOpenItems instead of GetInvoices, so no status filter
        /// applies.
        /// </summary>
        private bool _openItemsOnly;
        /// <summary>
        /// Guard that is true while code moves StatusBox.SelectedIndex. It makes
        /// StatusBox_SelectionChanged return at once instead of rewriting the filter fields and
        /// refreshing a second time.
        /// </summary>
        private bool _syncingFilterUi;

        public InvoicesView(AppServices services)
        {
            _services = services;
            InitializeComponent();
            // Index 0 is a null-valued All option. The statuses after it come in the same order as
            // the filter menu, so index 0 always means no status filter.
            StatusBox.ItemsSource = new[] { new StatusOption(null, UiText.T("All")) }
                .Concat(FinancialInvoiceStatuses().Select(x => new StatusOption(x, UiText.Status(x))))
                .ToArray();
            // Any SelectionChanged raised here finds IsLoaded still false, so it sets the filter
            // fields without querying data.
            StatusBox.SelectedIndex = 0;
            BuildStatusFilterMenu();
            ApplyLocalizedText();
            SyncStatusFilterUi();
            // The grid is still empty here, so Edit, PDF and Payment start disabled until
            // RefreshData fills it.
            UpdateActions();
        }

        /// <summary>
        /// Combo box entry that pairs a status, or null for All, with its display text. ToString
        /// returns the text so the box shows it without a template.
        /// </summary>
        private sealed record StatusOption(InvoiceStatus? Value, string Text)
        {
            public override string ToString() => Text;
        }

        /// <summary>
        /// Flattened grid row. Status, tone, type and dunning texts are resolved once in
        /// RefreshData, so the grid binds to plain values.
        /// </summary>
        private sealed record InvoiceRow(
            int Id,
            bool IsDemo,
            string InvoiceNo,
            string Customer,
            DateOnly Date,
            DateOnly DueDate,
            string Status,
            string StatusTone,
            string Type,
            string PaymentReference,
            decimal Total,
            decimal Paid,
            decimal Open,
            string DunningStatus,
            string DunningTone,
            DateOnly? LastReminder,
            string DunningBlocked,
            string SourceQuoteNo,
            string Currency)
        {
            /// <summary>
            /// Only demo rows get a tooltip. Null leaves other rows without one.
            /// </summary>
            public string? DemoToolTip => IsDemo ? UiText.T("DemoDataRowTooltip") : null;
        }

        public void RefreshData()
        {
            // With no tenant open, the grid is emptied and the buttons disabled, and no service is
            // queried.
            if (!_services.HasTenant)
            {
                Grid.ItemsSource = Array.Empty<InvoiceRow>();
                UpdateActions();
                return;
            }

            try
            {
                // The selected id is read before ItemsSource is replaced, because the new rows are
                // new instances and the old selection cannot carry over.
                var selectedId = SelectedRow?.Id;
                // Blank or whitespace-only text becomes null, meaning no text filter. Other text
                // is trimmed, so "  R-12 " is sent as "R-12".
                var query = string.IsNullOrWhiteSpace(SearchBox?.Text) ? null : SearchBox.Text.Trim();
                // Open-items mode ignores _statusFilter entirely.
                var invoices = _openItemsOnly
                    ? _services.Invoices.GetOpenItems(query)
                    : _services.Invoices.GetInvoices(_statusFilter, query);
                // Dunning rows are keyed by InvoiceId. Two rows with the same id make ToDictionary
                // throw, and the catch below reports that.
                var dunningByInvoice = _services.DunningRepository.GetStatusRows().ToDictionary(x => x.InvoiceId);
                var demoIds = _services.DemoData.GetDemoInvoiceIds();
                var items = invoices.Select(i =>
                {
                    // An invoice with no dunning row leaves dunning null. The row then shows level
                    // None, no last reminder and a blocked value of "No".
                    dunningByInvoice.TryGetValue(i.Id, out var dunning);
                    var level = dunning?.DunningLevel ?? DunningLevel.None;
                    return new InvoiceRow(
                        i.Id,
                        demoIds.Contains(i.Id),
                        i.InvoiceNo,
                        i.Customer?.Name ?? string.Empty,
                        i.InvoiceDate,
                        i.DueDate,
                        UiText.Status(i.Status),
                        StatusToneMapper.For(i.Status),
                        UiText.InvoiceTypeLabel(i.InvoiceType),
                        i.PaymentReference,
                        i.TotalGross,
                        i.PaidAmount,
                        i.OpenAmount,
                        DunningText.Level(level),
                        StatusToneMapper.For(level),
                        dunning?.LastReminderDate,
                        UiText.T(dunning?.IsBlocked == true ? "Yes" : "No"),
                        i.SourceQuoteNo ?? string.Empty,
                        i.Currency);
                }).ToList();
                Grid.ItemsSource = items;
                // Tries to reselect the same invoice by id. If it dropped out of the filtered
                // list, the first row is taken. An empty list leaves nothing selected.
                var toSelect = selectedId.HasValue ? items.FirstOrDefault(row => row.Id == selectedId.Value) : null;
                toSelect ??= items.FirstOrDefault();
                if (toSelect != null)
                {
                    Grid.SelectedItem = toSelect;
                    Grid.ScrollIntoView(toSelect);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and shown, and the grid keeps whatever ItemsSource it
                // held when it was thrown. UpdateActions below still runs either way.
                AppLog.Error("Invoice list refresh failed in WPF.", ex);
                WindowHelpers.Error(OwnerWindow, ex, UiText.T("Invoice"));
            }
            UpdateActions();
        }

        /// <summary>
        /// Null when nothing is selected, when the selected item is not an InvoiceRow, or while
        /// Grid is still unassigned.
        /// </summary>
        private InvoiceRow? SelectedRow => Grid?.SelectedItem as InvoiceRow;
        /// <summary>
        /// Falls back to the application's main window when the view is not inside a window, so
        /// dialogs still get an owner.
        /// </summary>
        private Window OwnerWindow => Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;

        /// <summary>
        /// Writes every translated caption. It then rebuilds the filter menu so its headers are
        /// translated too. UpdateFilterTitle runs last, so in open-items mode the page title
        /// becomes the open-items title.
        /// </summary>
        private void ApplyLocalizedText()
        {
            PageTitleText.Text = UiText.T("TabInvoices");
            PageSubtitleText.Text = UiText.T("WorkspaceInvoicesSubtitle");
            NewButtonText.Text = UiText.T("WorkspaceNewInvoice");
            EditButtonText.Text = UiText.T("Edit");
            PdfButtonText.Text = UiText.T("PdfCreate");
            PaymentButtonText.Text = UiText.T("RecordPayment");
            MoreButtonText.Text = UiText.T("WorkspaceMoreActions");
            FilterButtonText.Text = UiText.T("WorkspaceFilter");
            NewButton.ToolTip = UiText.T("TipInvoiceNew");
            EditButton.ToolTip = UiText.T("TipInvoiceEdit");
            PdfButton.ToolTip = UiText.T("TipInvoicePdf");
            PaymentButton.ToolTip = UiText.T("TipInvoicePayment");
            SearchBox.ToolTip = UiText.T("TipInvoiceSearchText");
            SearchButton.ToolTip = UiText.T("TipInvoiceSearch");
            FilterButton.ToolTip = UiText.T("TipInvoiceStatusFilter");
            StatusBox.ToolTip = UiText.T("TipInvoiceStatusFilter");
            DemoLegendText.Text = UiText.T("DemoDataLegend");
            StatusMenuItem.Header = UiText.T("StatusChange");
            PaymentsMenuItem.Header = UiText.T("Payments");
            CancelMenuItem.Header = UiText.T("CancelInvoice");
            ReferencePayMenuItem.Header = UiText.T("FindAndPayReference");
            CamtMenuItem.Header = UiText.T("ImportCamt054");
            JournalMenuItem.Header = UiText.T("CamtImportJournal");
            ReferenceOpenMenuItem.Header = UiText.T("ReferenceOpen");
            QuickAllButton.Content = UiText.T("All");
            QuickOpenItemsButton.Content = UiText.T("OpenItems");
            QuickDraftButton.Content = UiText.Status(InvoiceStatus.Draft);
            QuickOpenButton.Content = UiText.Status(InvoiceStatus.Open);
            QuickSentButton.Content = UiText.Status(InvoiceStatus.Sent);
            QuickPaidButton.Content = UiText.Status(InvoiceStatus.Paid);
            // Headers are assigned by position, which assumes the grid's columns are declared in
            // exactly this order. With fewer than 15 columns, no header is changed.
            if (Grid.Columns.Count >= 15)
            {
                Grid.Columns[0].Header = UiText.T("InvoiceNo");
                Grid.Columns[1].Header = UiText.T("Customer");
                Grid.Columns[2].Header = UiText.T("Status");
                Grid.Columns[3].Header = UiText.T("Date");
                Grid.Columns[4].Header = UiText.T("DueDate");
                Grid.Columns[5].Header = UiText.T("Total");
                Grid.Columns[6].Header = UiText.T("OpenAmount");
                Grid.Columns[7].Header = UiText.T("PaidAmount");
                Grid.Columns[8].Header = UiText.T("Currency");
                Grid.Columns[9].Header = UiText.T("DunningColumnDunningStatus");
                Grid.Columns[10].Header = UiText.T("DunningColumnLastReminder");
                Grid.Columns[11].Header = UiText.T("DunningColumnBlocked");
                Grid.Columns[12].Header = UiText.T("InvoiceType");
                Grid.Columns[13].Header = UiText.T("SourceQuote");
                Grid.Columns[14].Header = UiText.T("PaymentReference");
            }
            BuildStatusFilterMenu();
            UpdateFilterTitle();
        }
        /// <summary>
        /// Live search re-queries on every keystroke. The IsLoaded check ignores text changes
        /// raised before the view is shown.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) RefreshData(); }
        private void Search_Click(object sender, System.Windows.RoutedEventArgs e) { RefreshData(); SearchBox.Focus(); }
        /// <summary>
        /// Enter runs the same search as the button. It is marked handled so the key goes no
        /// further.
        /// </summary>
        private void SearchBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { Search_Click(sender, e); e.Handled = true; } }
        private void StatusBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made by SetStatusFilter or SetOpenItemsFilter end here, since
            // those methods already set the fields and refresh.
            if (_syncingFilterUi)
                return;
            if (StatusBox?.SelectedItem is StatusOption status)
            {
                _statusFilter = status.Value;
                // A choice made in the combo box always leaves open-items mode.
                _openItemsOnly = false;
            }
            SyncStatusFilterUi();
            UpdateFilterTitle();
            if (IsLoaded)
                RefreshData();
        }

        private void QuickFilter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Quick buttons are told apart by a string Tag. A button without one is ignored.
            if (sender is not System.Windows.Controls.Primitives.ToggleButton { Tag: string tag })
                return;

            if (string.Equals(tag, "open-items", StringComparison.Ordinal))
            {
                SetOpenItemsFilter();
                return;
            }

            // The tag is parsed as an InvoiceStatus name or number. Any tag that does not parse
            // clears the status filter, just as All does.
            InvoiceStatus? status = Enum.TryParse<InvoiceStatus>(tag, out var parsed) ? parsed : null;
            SetStatusFilter(status);
        }

        /// <summary>
        /// Opens the button's own context menu below it on a normal click, after refreshing the
        /// check marks.
        /// </summary>
        private void FilterButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button filterButton || filterButton.ContextMenu is not { } menu)
                return;

            SyncStatusFilterUi();
            menu.PlacementTarget = filterButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void StatusFilterMenu_Opened(object sender, System.Windows.RoutedEventArgs e)
        {
            SyncStatusFilterUi();
        }

        /// <summary>
        /// Menu tags are "all", "open-items" or "status:" followed by the enum's integer value,
        /// such as "status:3". Malformed tags and integers that are not defined leave the filter
        /// unchanged.
        /// </summary>
        private void StatusFilterMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string tag })
                return;

            if (tag == "open-items")
            {
                SetOpenItemsFilter();
                return;
            }

            if (tag == "all")
            {
                SetStatusFilter(null);
                return;
            }

            if (tag.StartsWith("status:", StringComparison.Ordinal)
                && int.TryParse(tag.AsSpan("status:".Length), out var statusValue)
                && Enum.IsDefined(typeof(InvoiceStatus), statusValue))
            {
                SetStatusFilter((InvoiceStatus)statusValue);
            }
        }

        /// <summary>
        /// The menu is cleared before rebuilding so that calling this again during relocalization
        /// does not duplicate entries. Numeric tags keep the matching independent of translated
        /// headers.
        /// </summary>
        private void BuildStatusFilterMenu()
        {
            if (StatusFilterMenu is null)
                return;

            StatusFilterMenu.Items.Clear();
            AddStatusFilterMenuItem(UiText.T("All"), "all");
            AddStatusFilterMenuItem(UiText.T("OpenItems"), "open-items");
            StatusFilterMenu.Items.Add(new Separator());
            foreach (var status in FinancialInvoiceStatuses())
                AddStatusFilterMenuItem(UiText.Status(status), $"status:{(int)status}");
        }

        /// <summary>
        /// Every status in lifecycle order, which the enum's own order is not: reminders before
        /// partial and full payment, cancelled last.
        /// </summary>
        private static InvoiceStatus[] FinancialInvoiceStatuses() =>
        [
            InvoiceStatus.Draft, InvoiceStatus.Open, InvoiceStatus.Sent, InvoiceStatus.FirstReminder, InvoiceStatus.SecondReminder,
            InvoiceStatus.Collection, InvoiceStatus.PartiallyPaid, InvoiceStatus.Paid, InvoiceStatus.Cancelled,
        ];

        /// <summary>
        /// Items are checkable only so they can show a mark. SyncStatusFilterUi sets which one is
        /// checked after each click, overriding the item's own toggle.
        /// </summary>
        private void AddStatusFilterMenuItem(string text, string tag)
        {
            var item = new MenuItem
            {
                Header = text,
                Tag = tag,
                IsCheckable = true
            };
            item.Click += StatusFilterMenuItem_Click;
            StatusFilterMenu.Items.Add(item);
        }

        /// <summary>
        /// Leaves open-items mode, stores the status, moves the combo box to the matching option
        /// under the guard, then redraws the toggles, the title and the data.
        /// </summary>
        private void SetStatusFilter(InvoiceStatus? status)
        {
            _openItemsOnly = false;
            _statusFilter = status;
            _syncingFilterUi = true;
            try
            {
                // If no option carries this status, index 0 (All) is selected even though
                // _statusFilter keeps the status.
                var index = 0;
                for (var i = 0; i < StatusBox.Items.Count; i++)
                {
                    if (StatusBox.Items[i] is StatusOption option && option.Value == status)
                    {
                        index = i;
                        break;
                    }
                }

                // This raises SelectionChanged synchronously. The guard makes the handler return
                // so the fields set above survive.
                StatusBox.SelectedIndex = index;
            }
            finally
            {
                // The finally block clears the guard even if changing the selection throws, so
                // later user selections are not ignored.
                _syncingFilterUi = false;
            }

            SyncStatusFilterUi();
            UpdateFilterTitle();
            // Unlike the combo box handler, this refreshes even before the view is loaded.
            RefreshData();
        }

        /// <summary>
        /// The combo box has no open-items entry, so it is reset to All. Only the page title and
        /// the quick button show the mode.
        /// </summary>
        private void SetOpenItemsFilter()
        {
            _openItemsOnly = true;
            _statusFilter = null;
            _syncingFilterUi = true;
            try
            {
                StatusBox.SelectedIndex = 0;
            }
            finally
            {
                _syncingFilterUi = false;
            }

            SyncStatusFilterUi();
            UpdateFilterTitle();
            RefreshData();
        }

        private void SyncStatusFilterUi()
        {
            // Returns while the named quick buttons are still unassigned.
            if (QuickAllButton is null
                || QuickOpenItemsButton is null
                || QuickDraftButton is null
                || QuickOpenButton is null
                || QuickSentButton is null
                || QuickPaidButton is null)
            {
                return;
            }

            // At most one quick button ends up checked. A filter such as FirstReminder or
            // Cancelled leaves them all unchecked, and only the menu shows it.
            QuickAllButton.IsChecked = !_openItemsOnly && _statusFilter is null;
            QuickOpenItemsButton.IsChecked = _openItemsOnly;
            QuickDraftButton.IsChecked = !_openItemsOnly && _statusFilter == InvoiceStatus.Draft;
            QuickOpenButton.IsChecked = !_openItemsOnly && _statusFilter == InvoiceStatus.Open;
            QuickSentButton.IsChecked = !_openItemsOnly && _statusFilter == InvoiceStatus.Sent;
            QuickPaidButton.IsChecked = !_openItemsOnly && _statusFilter == InvoiceStatus.Paid;

            if (StatusFilterMenu is null)
                return;

            // Builds a tag in the same format BuildStatusFilterMenu uses, so the ordinal
            // comparison checks exactly one item. OfType skips the separator.
            var currentTag = _openItemsOnly
                ? "open-items"
                : _statusFilter is null ? "all" : $"status:{(int)_statusFilter.Value}";
            foreach (var item in StatusFilterMenu.Items.OfType<MenuItem>())
                item.IsChecked = string.Equals(item.Tag as string, currentTag, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only the title reacts to the filter mode. All status filters keep the normal invoices
        /// title.
        /// </summary>
        private void UpdateFilterTitle()
        {
            if (PageTitleText is not null)
                PageTitleText.Text = _openItemsOnly ? UiText.T("OpenItems") : UiText.T("TabInvoices");
        }

        private void InvoicesView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs here because ActualWidth is still 0 in the constructor, which would always give
            // the wide layout.
            UpdateResponsiveCommandBar(ActualWidth);
            SyncStatusFilterUi();
        }

        private void InvoicesView_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            UpdateResponsiveCommandBar(e.NewSize.Width);
        }

        /// <summary>
        /// Compact layout moves the utilities to row 1, spanning both columns with automatic width,
        /// and raises the minimum height to 116. Wide layout collapses row 1 to zero height and
        /// puts the utilities in column 1 at a fixed 410, aligned right. For example, 900 gives
        /// compact and 1200 gives wide.
        /// </summary>
        private void UpdateResponsiveCommandBar(double width)
        {
            if (CommandBarRow is null || CommandBarLayout is null || CommandUtilities is null)
                return;

            // Zero, which means not yet measured, is excluded so an unmeasured view does not flash
            // the compact layout.
            var compact = width > 0 && width < CompactCommandBarBreakpoint;
            CommandBarRow.Height = System.Windows.GridLength.Auto;

            if (compact)
            {
                CommandBarLayout.MinHeight = 116;
                CommandBarLayout.RowDefinitions[1].Height = new System.Windows.GridLength(50);
                System.Windows.Controls.Grid.SetRow(CommandUtilities, 1);
                System.Windows.Controls.Grid.SetColumn(CommandUtilities, 0);
                System.Windows.Controls.Grid.SetColumnSpan(CommandUtilities, 2);
                // NaN is the WPF value for automatic width, which lets Stretch fill the whole row.
                CommandUtilities.Width = double.NaN;
                CommandUtilities.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                return;
            }

            CommandBarLayout.MinHeight = 72;
            CommandBarLayout.RowDefinitions[1].Height = new System.Windows.GridLength(0);
            System.Windows.Controls.Grid.SetRow(CommandUtilities, 0);
            System.Windows.Controls.Grid.SetColumn(CommandUtilities, 1);
            System.Windows.Controls.Grid.SetColumnSpan(CommandUtilities, 1);
            CommandUtilities.Width = 410;
            CommandUtilities.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        }
        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActions();
        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Edit_Click(sender, e);
        /// <summary>
        /// Edit and PDF need only a selection. Edit still works in read-only mode because the
        /// editor then opens read-only. Payment also needs write access.
        /// </summary>
        private void UpdateActions()
        {
            var selected = SelectedRow is not null;
            // Returns while the buttons are still unassigned. The state is applied on a later
            // call.
            if (EditButton is null)
                return;
            EditButton.IsEnabled = selected;
            PdfButton.IsEnabled = selected;
            PaymentButton.IsEnabled = selected && !_services.IsReadOnly;
        }

        /// <summary>
        /// Creates a draft for the first customer returned by GetAll and opens it in the editor.
        /// With no customers, it shows a warning instead.
        /// </summary>
        private void New_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!EnsureWritable()) return;
            var customers = _services.Customers.GetAll();
            if (customers.Count == 0) { WindowHelpers.Warning(OwnerWindow, UiText.T("PleaseCreateCustomer"), UiText.T("Invoice")); return; }
            try { Edit(_services.InvoiceService.CreateDraft(customers.First().Id)); }
            catch (Exception exception) { WindowHelpers.Error(OwnerWindow, exception, UiText.T("InvoiceCreateTitle")); }
        }

        private void Edit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectedRow is null) return;
            OpenInvoice(SelectedRow.Id);
        }

        /// <summary>
        /// Opens an invoice by id. It does nothing when no tenant is open or the id is not found.
        /// </summary>
        public void OpenInvoice(int invoiceId)
        {
            if (!_services.HasTenant)
                return;
            var invoice = _services.Invoices.GetById(invoiceId);
            if (invoice is not null) Edit(invoice);
        }

        /// <summary>
        /// Sets two levels. Locked means read-only mode or a cancelled invoice. Read-only also
        /// covers any financial block reason. The block reason is shown first only when it is the
        /// sole restriction, for example a sent invoice in writable mode. The editor gets the
        /// read-only-mode text in place of the reason when that mode is on.
        /// </summary>
        private void Edit(Invoice invoice)
        {
            var blockedReason = InvoiceFinancialReadOnlyReason(invoice);
            var locked = _services.IsReadOnly || invoice.Status == InvoiceStatus.Cancelled;
            var readOnly = locked || blockedReason is not null;
            var message = _services.IsReadOnly
                ? UiText.T("ReadOnlyMode")
                : blockedReason;
            if (!locked && blockedReason is not null)
                WindowHelpers.Info(OwnerWindow, blockedReason, UiText.T("Invoice"));
            new InvoiceEditorWindow(_services, invoice, readOnly, message, locked) { Owner = OwnerWindow }.ShowDialog();
            // Refreshes after the editor closes, whatever the outcome, so saved changes and
            // re-sorting show up.
            RefreshData();
        }

        private void Pdf_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectedRow is null) return;
            // The invoice is loaded again by id so the export uses stored data, not the grid row.
            var invoice = _services.Invoices.GetById(SelectedRow.Id);
            if (invoice is null) return;
            // The suggested name is the localized invoice word plus "_" plus the invoice number
            // plus ".pdf", with invalid file-name characters turned into '_'. A cancelled save
            // dialog returns null and nothing happens.
            var path = WindowHelpers.ChooseSaveFile(OwnerWindow, UiText.T("FileFilterPdf"), Safe(UiText.T("Invoice")) + "_" + Safe(invoice.InvoiceNo) + ".pdf", UiText.T("InvoicePdfSaveTitle"));
            if (path is null) return;
            try
            {
                // Passes the other invoices created from the same source quote to the export. None
                // are passed when the invoice has no source quote.
                var quoteInvoices = invoice.SourceQuoteId is { } qid
                    ? _services.InvoiceService.GetInvoicesForQuote(qid)
                    : Array.Empty<Invoice>();
                InvoicePdfExportFlow.Save(
                    OwnerWindow,
                    _services,
                    invoice,
                    path,
                    quoteInvoices);
                // PDF creation is recorded only for stored invoices, meaning a positive id, and
                // only in writable mode. The timestamp is local time.
                if (invoice.Id > 0 && !_services.IsReadOnly)
                    _services.Invoices.MarkPdfCreated(invoice.Id, DateTime.Now);
                // Failing to open the saved file is only logged as a warning, since the PDF was
                // already written.
                try { WindowHelpers.OpenFile(path); }
                catch (Exception ex) { AppLog.Warning("Invoice PDF open failed: " + ex.Message); }
                RefreshData();
            }
            catch (Exception exception) { WindowHelpers.Error(OwnerWindow, exception, UiText.T("PdfTitle")); }
        }

        private void More_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Refreshes the button states, then opens the menu under the button as the filter
            // button does.
            if (sender is System.Windows.Controls.Button button && button.ContextMenu is { } menu)
            {
                UpdateActions();
                menu.PlacementTarget = button;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        /// <summary>
        /// Read actions need a tenant. Write actions also need writable mode. Actions on one
        /// invoice also need a selected row. Reference lookup, CAMT import and the journal do not
        /// depend on the selection.
        /// </summary>
        private void MoreMenu_Opened(object sender, System.Windows.RoutedEventArgs e)
        {
            var hasTenant = _services.HasTenant;
            var writable = hasTenant && !_services.IsReadOnly;
            var selected = SelectedRow is not null;
            StatusMenuItem.IsEnabled = writable && selected;
            PaymentsMenuItem.IsEnabled = hasTenant && selected;
            CancelMenuItem.IsEnabled = writable && selected;
            ReferencePayMenuItem.IsEnabled = writable;
            ReferenceOpenMenuItem.IsEnabled = hasTenant;
            CamtMenuItem.IsEnabled = writable;
            JournalMenuItem.IsEnabled = hasTenant;
        }

        private void Status_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectedRow is null || !EnsureWritable())
                return;
            var invoice = _services.Invoices.GetById(SelectedRow.Id);
            if (invoice is null)
                return;
            // Blocked statuses return only the current status together with a reason, so the user
            // sees the reason and no dialog. Policy targets come with a null reason and open the
            // dialog even when there is only one.
            var allowed = AllowedInvoiceStatusTargets(invoice, out var blockedReason).ToList();
            if (allowed.Count <= 1 && blockedReason is not null)
            {
                WindowHelpers.Info(OwnerWindow, blockedReason, UiText.T("StatusChange"));
                return;
            }
            var window = new InvoiceStatusWindow(allowed, invoice.Status) { Owner = OwnerWindow };
            // Cancelling the dialog or keeping the current status leaves the invoice untouched.
            if (window.ShowDialog() != true || window.SelectedStatus == invoice.Status)
                return;
            try
            {
                var target = window.SelectedStatus;
                // Paid and PartiallyPaid are refused here even if the dialog offered them, because
                // payments control those statuses.
                if (target is InvoiceStatus.Paid or InvoiceStatus.PartiallyPaid)
                {
                    WindowHelpers.Info(OwnerWindow, UiText.T("InvoiceStatusPaymentControlled"), UiText.T("StatusChange"));
                    return;
                }
                invoice.Status = target;
                // SentAt is stamped only the first time, and an existing timestamp is kept. Once
                // set, it makes InvoiceFinancialReadOnlyReason lock the invoice for editing.
                if (target == InvoiceStatus.Sent)
                    invoice.SentAt = invoice.SentAt ?? DateTime.Now;
                // The invoice changed above is a local copy. If Save throws, it is dropped and the
                // grid is not refreshed.
                _services.InvoiceService.Save(invoice);
                RefreshData();
            }
            catch (Exception exception)
            {
                WindowHelpers.Error(OwnerWindow, exception, "QR Faktura");
            }
        }

        private void Payment_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectedRow is null || !EnsureWritable()) return;
            // The invoice is loaded again so CanRecordPayment checks the current status and open
            // amount.
            RecordPayment(_services.Invoices.GetById(SelectedRow.Id));
        }

        /// <summary>
        /// A null invoice is ignored. The grid is refreshed and success shown only when the payment
        /// dialog returns true.
        /// </summary>
        private void RecordPayment(Invoice? invoice)
        {
            if (invoice is null) return;
            if (!CanRecordPayment(invoice, out var reason))
            {
                WindowHelpers.Info(OwnerWindow, reason, UiText.T("RecordPayment"));
                return;
            }
            if (new PaymentEditWindow(_services, invoice) { Owner = OwnerWindow }.ShowDialog() == true)
            {
                RefreshData();
                WindowHelpers.Info(OwnerWindow, UiText.T("PaymentRecorded"), UiText.T("RecordPayment"));
            }
        }

        /// <summary>
        /// The payment list also opens in read-only mode, and the grid is refreshed after it
        /// closes.
        /// </summary>
        private void Payments_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectedRow is null) return;
            var invoice = _services.Invoices.GetById(SelectedRow.Id);
            if (invoice is null) return;
            new PaymentsWindow(_services, invoice) { Owner = OwnerWindow }.ShowDialog();
            RefreshData();
        }

        /// <summary>
        /// Needs a selection and write access. CanCancelInvoice must pass and the user must confirm
        /// before Invoices.Delete is called.
        /// </summary>
        private void CancelInvoice_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectedRow is null || !EnsureWritable()) return;
            var invoice = _services.Invoices.GetById(SelectedRow.Id);
            if (invoice is null) return;
            if (!CanCancelInvoice(invoice, out var reason))
            {
                WindowHelpers.Info(OwnerWindow, reason, UiText.T("CancelInvoice"));
                return;
            }
            if (!WindowHelpers.Confirm(OwnerWindow, UiText.T("CancelInvoiceQuestion"), UiText.T("CancelInvoice"))) return;
            try
            {
                _services.Invoices.Delete(invoice.Id);
                RefreshData();
                WindowHelpers.Info(OwnerWindow, UiText.T("InvoiceCancelledOrDeleted"), UiText.T("CancelInvoice"));
            }
            catch (Exception exception) { WindowHelpers.Error(OwnerWindow, exception, UiText.T("CancelInvoice")); }
        }

        private void ReferencePay_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!EnsureWritable()) return;
            // Looks up an invoice by payment reference and goes straight to payment entry, with
            // the usual payment checks.
            var invoice = FindByReference();
            if (invoice is not null) RecordPayment(invoice);
        }

        /// <summary>
        /// Shows the number, customer, currency and total of the found invoice. On confirmation it
        /// opens it through Edit, so the financial locks still apply.
        /// </summary>
        private void ReferenceOpen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_services.HasTenant)
                return;
            var invoice = FindByReference();
            if (invoice is null) return;
            if (WindowHelpers.Confirm(OwnerWindow, string.Format(UiText.Culture, UiText.T("OpenFoundInvoice"), invoice.InvoiceNo, invoice.Customer?.Name, invoice.Currency, invoice.TotalGross), UiText.T("HitTitle")))
                Edit(invoice);
        }

        /// <summary>
        /// Resolves a payment reference and returns the matching invoice or null. Null covers a
        /// cancelled prompt, an empty value, a reference that is not found (with an info message)
        /// and a normalization or lookup error (with an error message).
        /// </summary>
        private Invoice? FindByReference()
        {
            // Text already in the search box is used as the reference without prompting, so a
            // search term typed there is looked up directly.
            var reference = SearchBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(reference))
            {
                var prompt = new TextPromptWindow(UiText.T("ReferenceSearchTitle"), UiText.T("EnterPaymentReference"), true) { Owner = OwnerWindow };
                if (prompt.ShowDialog() != true)
                    return null;

                reference = prompt.Value;
            }

            if (string.IsNullOrWhiteSpace(reference))
                return null;

            try
            {
                // The reference is normalized before lookup so that differently formatted input
                // finds the stored form. A rejected value throws into the catch below.
                reference = SwissQrBillInputValidator.NormalizeReference(reference);
                var found = _services.Invoices.GetByPaymentReference(reference);
                if (found is null)
                    WindowHelpers.Info(OwnerWindow, UiText.T("NoReferenceFound"), UiText.T("Search"));
                return found;
            }
            catch (Exception exception)
            {
                WindowHelpers.Error(OwnerWindow, exception, UiText.T("Search"));
                return null;
            }
        }

        /// <summary>
        /// Needs write access. The grid is refreshed after the import window closes.
        /// </summary>
        private void Camt_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!EnsureWritable()) return;
            new CamtImportWindow(_services) { Owner = OwnerWindow }.ShowDialog();
            RefreshData();
        }

        /// <summary>
        /// Allowed in read-only mode. The grid is not refreshed afterwards.
        /// </summary>
        private void Journal_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_services.HasTenant)
                return;
            new CamtImportJournalWindow(_services) { Owner = OwnerWindow }.ShowDialog();
        }

        /// <summary>
        /// Cancelled, Paid, Sent and PartiallyPaid each return only their current status together
        /// with a reason. Every other status takes its targets from
        /// InvoiceStatusPolicy.ManualTargets with no reason.
        /// </summary>
        private static IEnumerable<InvoiceStatus> AllowedInvoiceStatusTargets(Invoice invoice, out string? blockedReason)
        {
            blockedReason = null;
            if (invoice.Status == InvoiceStatus.Cancelled)
            {
                blockedReason = UiText.T("InvoiceAlreadyCancelled");
                return new[] { InvoiceStatus.Cancelled };
            }
            if (invoice.Status == InvoiceStatus.Paid)
            {
                blockedReason = UiText.T("InvoiceStatusPaymentControlled");
                return new[] { InvoiceStatus.Paid };
            }
            if (invoice.Status is InvoiceStatus.Sent
                or InvoiceStatus.PartiallyPaid)
            {
                blockedReason = UiText.T("InvoiceStatusWorkflowControlled");
                return new[] { invoice.Status };
            }
            return InvoiceStatusPolicy.ManualTargets(invoice.Status);
        }

        /// <summary>
        /// The order of checks decides the message. A cancelled draft reports cancelled. An open
        /// amount of zero or below, such as an overpaid invoice, is rejected.
        /// </summary>
        private static bool CanRecordPayment(Invoice invoice, out string reason)
        {
            reason = string.Empty;
            if (invoice.Status == InvoiceStatus.Cancelled)
            {
                reason = UiText.T("InvoiceCannotRecordCancelled");
                return false;
            }
            if (invoice.Status == InvoiceStatus.Draft)
            {
                reason = UiText.T("InvoiceCannotRecordDraft");
                return false;
            }
            if (invoice.OpenAmount <= 0m)
            {
                reason = UiText.T("NoOpenAmount");
                return false;
            }
            return true;
        }

        /// <summary>
        /// An instance method because the Akonto rule needs a repository lookup. An Akonto invoice
        /// created from a quote cannot be cancelled while a final invoice number is found for that
        /// quote, and that number goes into the message.
        /// </summary>
        private bool CanCancelInvoice(Invoice invoice, out string reason)
        {
            reason = string.Empty;
            if (invoice.Status == InvoiceStatus.Cancelled)
            {
                reason = UiText.T("InvoiceAlreadyCancelled");
                return false;
            }
            if (InvoicePaymentRules.HasActivePayments(invoice))
            {
                reason = UiText.T("InvoiceCannotCancelPaid");
                return false;
            }
            if (invoice.InvoiceType == InvoiceType.Akonto && invoice.SourceQuoteId is { } srcQuoteId)
            {
                var referencing = _services.Invoices.FindActiveFinalInvoiceNo(srcQuoteId);
                if (referencing is not null)
                {
                    reason = AppText.Format("ErrorAkontoReferencedByFinalInvoice", referencing);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The first matching reason wins, in this order: closed financial year, cancelled, active
        /// payments, sent, completed dunning documents. Null means fully editable.
        /// </summary>
        private string? InvoiceFinancialReadOnlyReason(Invoice invoice)
        {
            // The year comes from the invoice date, not today's date.
            if (_services.Financial.IsYearClosed(invoice.InvoiceDate.Year))
                return AppText.Format("ErrorFinancialYearClosed", invoice.InvoiceDate.Year);

            if (invoice.Status == InvoiceStatus.Cancelled)
                return UiText.T("InvoiceCancelledReadOnly");

            if (InvoicePaymentRules.HasActivePayments(invoice))
                return UiText.T("InvoiceFinancialLockedPaid");
            // A set SentAt counts as sent even when the status has since moved on, for example to
            // a reminder status.
            if (invoice.Status is InvoiceStatus.Sent
                || invoice.SentAt.HasValue)
                return UiText.T("InvoiceFinancialLockedSent");

            if (_services.DunningRepository.GetCompletedDocuments(invoice.Id).Count > 0)
                return UiText.T("InvoiceFinancialLockedDunning");

            return null;
        }

        /// <summary>
        /// Each failed check shows its own message and returns false. Callers then just stop.
        /// </summary>
        private bool EnsureWritable()
        {
            if (!_services.HasTenant) { WindowHelpers.Info(OwnerWindow, UiText.T("OpenTenantRequired"), "QR Faktura"); return false; }
            if (_services.IsReadOnly) { WindowHelpers.Info(OwnerWindow, UiText.T("ReadOnlyActionDenied"), "QR Faktura"); return false; }
            return true;
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with '_', so "A/B" becomes "A_B".
        /// </summary>
        private static string Safe(string value) => string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
    }
}
