/*
 * Turns a free-text request into an editable invoice draft. GenerateAsync gets a proposal from
 * InvoiceDraftAssistantService, or builds a fixed one locally when UiTestRuntime.UseAssistantStub
 * is set, and ShowProposal copies its customer, due date, notes and lines into the form. The user
 * can then add product, free or document-discount lines, remove lines and edit cells; most of
 * these changes end in RecalculatePreview, which runs the shared calculator over the observable
 * line list. The _busy flag, set through SetBusy, locks inputs while generation runs, and one
 * CancellationTokenSource is cancelled when the window closes mid-run. TakeOver_Click commits grid
 * edits, validates, copies the lines into DraftResult and sets DialogResult to true.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class InvoiceAiDraftWindow : Window
{
    /// <summary>
    /// The invoice the dialog was opened for. It is read for defaults (customer, dates, notes,
    /// language, VAT flag) and is not modified here.
    /// </summary>
    private readonly Invoice _invoice;
    private readonly AppServices _services;
    private readonly InvoiceDraftAssistantService _assistantService;
    /// <summary>
    /// Active customers sorted by name, plus the invoice's own customer when that one is inactive.
    /// SelectedCustomer resolves ids against this list.
    /// </summary>
    private readonly IReadOnlyList<Customer> _customerList;
    /// <summary>
    /// Active products sorted by German name, then SKU. The list feeds the quick-add box and the
    /// typed-text lookup in AddProduct_Click.
    /// </summary>
    private readonly IReadOnlyList<Product> _productList;
    /// <summary>
    /// Working line set bound to the grid. RecalculatePreview runs over these same objects, and
    /// TakeOver_Click copies them out.
    /// </summary>
    private readonly ObservableCollection<InvoiceLine> _lines = new();
    /// <summary>
    /// One source per window. Its token goes to the assistant call, Closing cancels it when a run
    /// is active, and Closed disposes it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// True while a proposal is being generated. The editing handlers check it first and return.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Reentrancy guard for RecalculatePreview, because refreshing the grid can raise edit events
    /// that queue another recalculation.
    /// </summary>
    private bool _recalculating;

    /// <summary>
    /// Choices for the grid's line-type column. ToString returns the localized text, so the combo
    /// shows it.
    /// </summary>
    public IReadOnlyList<LineTypeOption> LineTypeOptions { get; }

    public IReadOnlyList<DiscountOption> DiscountOptions { get; }

    /// <summary>
    /// Set only by TakeOver_Click, just before DialogResult becomes true. It stays null when the
    /// dialog is cancelled.
    /// </summary>
    internal InvoiceAiDraftResult? DraftResult { get; private set; }

    public InvoiceAiDraftWindow(AppServices services, Invoice invoice)
    {
        InitializeComponent();
        _services = services;
        _invoice = invoice;
        _assistantService = new InvoiceDraftAssistantService(
            services.Customers,
            services.Products,
            services.InvoiceService);
        // Loading customers reads _services, so this call must follow the assignment above.
        _customerList = LoadCustomers(invoice.CustomerId);
        _productList = services.Products.GetAll(includeInactive: false)
            .OrderBy(product => product.NameDe, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(product => product.Sku, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        LineTypeOptions = new[]
        {
            new LineTypeOption(DocumentLineType.Standard, UiText.T("LineTypeStandard")),
            new LineTypeOption(DocumentLineType.DocumentDiscount, UiText.T("LineTypeDocumentDiscount"))
        };
        DiscountOptions = new[]
        {
            new DiscountOption(DiscountType.Percent, UiText.T("DiscountTypePercent")),
            new DiscountOption(DiscountType.Amount, UiText.T("DiscountTypeAmount"))
        };

        ApplyLocalizedText();
        CustomerBox.ItemsSource = _customerList;
        CustomerBox.SelectedValuePath = nameof(Customer.Id);
        ProductQuickBox.ItemsSource = _productList;
        // Preselects the first product so that Enter in the quick box adds a line without an
        // explicit pick. The index -1 leaves the box empty when there are no active products.
        ProductQuickBox.SelectedIndex = ProductQuickBox.Items.Count > 0 ? 0 : -1;
        LinesGrid.ItemsSource = _lines;
        // The VAT column is hidden for invoices without VAT, although each line still carries a
        // VatRate.
        VatRateColumn.Visibility = invoice.VatApplied ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = UiText.T("InvoiceAiStatusReady");
        // Sets the initial button states; with no proposal shown, take-over starts disabled.
        UpdateLineActions();

        // Closing during a run cancels the token, so the pending assistant call ends with
        // OperationCanceledException, which GenerateAsync swallows.
        Closing += (_, _) =>
        {
            if (_busy)
            {
                _cts.Cancel();
            }
        };
        Closed += (_, _) =>
        {
            // Clears the wait cursor that SetBusy may have set. Once the window is unloaded, the
            // finally block in GenerateAsync skips SetBusy(false), so the cursor is reset here.
            Mouse.OverrideCursor = null;
            _cts.Dispose();
        };
        Loaded += (_, _) => RequestBox.Focus();
    }

    private void ApplyLocalizedText()
    {
        Title = UiText.T("InvoiceAiTitle");
        TitleText.Text = UiText.T("InvoiceAiTitle");
        IntroText.Text = UiText.T("InvoiceAiIntro");
        RequestLabel.Text = UiText.T("InvoiceAiRequestLabel");
        GenerateButton.Content = UiText.T("InvoiceAiGenerate");
        ProposalTitle.Text = UiText.T("InvoiceAiProposalHeadline");
        ProposalCustomerLabel.Text = UiText.T("InvoiceAiProposalCustomer");
        ProposalDueDateLabel.Text = UiText.T("InvoiceAiProposalDueDate");
        ProposalNotesLabel.Text = UiText.T("InvoiceAiProposalNotes");
        AddProductButton.Content = UiText.T("AddProductLine");
        AddFreeLineButton.Content = UiText.T("AddCustomLine");
        AddDiscountLineButton.Content = UiText.T("AddDocumentDiscountLine");
        EditDescriptionButton.Content = UiText.T("EditDescription");
        RemoveLineButton.Content = UiText.T("RemoveLine");
        TakeOverButton.Content = UiText.T("InvoiceAiTakeOver");
        CancelButton.Content = UiText.T("Cancel");
        PositionColumn.Header = UiText.T("Position");
        LineTypeColumn.Header = UiText.T("LineType");
        ItemNoColumn.Header = UiText.T("ItemNo");
        LineTextColumn.Header = UiText.T("Text");
        LineDescriptionColumn.Header = UiText.T("Description");
        QuantityColumn.Header = UiText.T("Quantity");
        UnitColumn.Header = UiText.T("Unit");
        PriceColumn.Header = UiText.T("UnitPrice");
        DiscountModeColumn.Header = UiText.T("DiscountType");
        DiscountValueColumn.Header = UiText.T("DiscountValue");
        VatRateColumn.Header = UiText.T("VatPercent");
        LineTotalColumn.Header = UiText.T("Total");
    }

    /// <summary>
    /// Returns active customers ordered by name, ignoring case in the current culture. If the
    /// invoice's customer id is above 0 and not in that list (for example inactive customer 42),
    /// the record is fetched by id and appended so the combo can still show it. A missing record is
    /// ignored.
    /// </summary>
    private IReadOnlyList<Customer> LoadCustomers(int selectedId)
    {
        var customers = _services.Customers.GetAll(includeInactive: false).ToList();
        if (selectedId > 0 && customers.All(customer => customer.Id != selectedId))
        {
            var selected = _services.Customers.GetById(selectedId);
            if (selected is not null)
            {
                customers.Add(selected);
            }
        }

        return customers
            .OrderBy(customer => customer.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// An event handler needs the async void signature; GenerateAsync handles its own exceptions.
    /// </summary>
    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        await GenerateAsync();
    }

    /// <summary>
    /// Guards against a second start and an empty request, then locks the form, hides any earlier
    /// proposal and resets progress. The trimmed request is sent with the invoice's dates, customer
    /// id and VAT flag, plus the customer's language or else the invoice's. The IsLoaded checks
    /// stop it touching controls after the window closed during the call.
    /// </summary>
    private async Task GenerateAsync()
    {
        if (_busy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(RequestBox.Text))
        {
            WindowHelpers.Info(
                this,
                UiText.T("InvoiceAiRequestRequired"),
                UiText.T("InvoiceAiTitle"));
            RequestBox.Focus();
            return;
        }

        SetBusy(true);
        ProposalPanel.Visibility = Visibility.Collapsed;
        TakeOverButton.IsEnabled = false;
        Progress.Value = 0;

        try
        {
            // A Progress<T> created on the UI thread posts UpdateProgress back to that thread, so
            // the assistant can report from any thread.
            var progress = new Progress<InvoiceDraftProgress>(UpdateProgress);
            InvoiceDraftProposal proposal;
            // The stub path returns without awaiting anything; the finally block still clears the
            // busy state.
            if (UiTestRuntime.UseAssistantStub)
            {
                proposal = CreateUiTestProposal();
                if (IsLoaded)
                {
                    ShowProposal(proposal);
                }
                return;
            }

            proposal = await _assistantService.CreateProposalAsync(
                RequestBox.Text.Trim(),
                _invoice.InvoiceDate,
                _invoice.DueDate,
                _invoice.CustomerId,
                _invoice.VatApplied,
                _invoice.Customer?.Language ?? _invoice.Language,
                progress,
                _cts.Token);

            if (IsLoaded)
            {
                ShowProposal(proposal);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from closing the window, so no message is shown.
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and reported. The proposal panel stays hidden and
            // take-over stays disabled.
            AppLog.Error("Invoice AI proposal generation failed in WPF.", ex);
            if (IsLoaded)
            {
                StatusText.Text = UiText.T("InvoiceAiFailed");
                WindowHelpers.Warning(
                    this,
                    UiText.T("InvoiceAiFailed"),
                    UiText.T("InvoiceAiTitle"));
            }
        }
        finally
        {
            if (IsLoaded)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Builds a one-line proposal from the first customer and the first product in the sorted
    /// lists, with quantity 2. It uses the invoice service so that price, unit and VAT match a real
    /// product line. It throws when either list is empty, and GenerateAsync turns that into the
    /// failure warning.
    /// </summary>
    private InvoiceDraftProposal CreateUiTestProposal()
    {
        var customer = _customerList.FirstOrDefault()
            ?? throw new InvalidOperationException("The UI-test assistant stub requires an active customer.");
        var product = _productList.FirstOrDefault()
            ?? throw new InvalidOperationException("The UI-test assistant stub requires an active product.");
        var line = _services.InvoiceService.CreateLineFromProduct(
            product,
            customer.Language,
            2m,
            _invoice.VatApplied);
        return new InvoiceDraftProposal(
            customer.Id,
            customer.Name,
            _invoice.DueDate,
            "Automatisierter UI-Test: KI-Vorschlag geprüft",
            new[]
            {
                new InvoiceDraftLineProposal(
                    product.Id,
                    product.NameDe,
                    line.ItemNo,
                    line.Text,
                    line.Description,
                    line.Quantity,
                    line.Unit,
                    line.UnitPrice,
                    line.DiscountMode,
                    line.DiscountValue,
                    line.VatRate,
                    false)
            });
    }

    /// <summary>
    /// Picks the customer in this order: a proposal id wins; with no id and no customer text, the
    /// invoice's customer is kept; customer text that matched nothing clears the selection, so the
    /// user must pick one before taking over. Empty notes fall back to the invoice notes. The lines
    /// replace the current list as standard lines numbered from 1, and the discount value is routed
    /// by mode, e.g. Percent with 10 gives DiscountPercent 10 and DiscountAmount 0.
    /// </summary>
    private void ShowProposal(InvoiceDraftProposal proposal)
    {
        if (proposal.CustomerId.HasValue)
        {
            CustomerBox.SelectedValue = proposal.CustomerId.Value;
        }
        else if (string.IsNullOrWhiteSpace(proposal.CustomerQuery))
        {
            CustomerBox.SelectedValue = _invoice.CustomerId;
        }
        else
        {
            CustomerBox.SelectedIndex = -1;
        }

        // Converts the DateOnly to a DateTime at midnight for the picker.
        DueDatePicker.SelectedDate = proposal.DueDate.ToDateTime(TimeOnly.MinValue);
        NotesBox.Text = string.IsNullOrWhiteSpace(proposal.Notes) ? _invoice.Notes ?? string.Empty : proposal.Notes;
        _lines.Clear();
        foreach (var lineProposal in proposal.Lines)
        {
            _lines.Add(new InvoiceLine
            {
                ProductId = lineProposal.ProductId,
                Position = _lines.Count + 1,
                LineType = DocumentLineType.Standard,
                ItemNo = lineProposal.ItemNo,
                Text = lineProposal.Text,
                Description = lineProposal.Description,
                Quantity = lineProposal.Quantity,
                Unit = lineProposal.Unit,
                UnitPrice = lineProposal.UnitPrice,
                DiscountMode = lineProposal.DiscountMode,
                DiscountPercent = lineProposal.DiscountMode == DiscountType.Percent
                    ? lineProposal.DiscountValue
                    : 0,
                DiscountAmount = lineProposal.DiscountMode == DiscountType.Amount
                    ? lineProposal.DiscountValue
                    : 0,
                VatRate = lineProposal.VatRate
            });
        }

        ProposalPanel.Visibility = Visibility.Visible;
        // Totals are computed before take-over is enabled, so the grid shows figures as soon as
        // the panel appears.
        RecalculatePreview();
        LinesGrid.SelectedIndex = _lines.Count > 0 ? 0 : -1;
        TakeOverButton.IsEnabled = _lines.Count > 0;
        UpdateLineActions();
        Progress.Value = 100;
        StatusText.Text = UiText.T("InvoiceAiStatusComplete");
    }

    private void CustomerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Uses the selected product or, when the user typed without picking, an exact case-insensitive
    /// match on SKU or German name; partial text finds nothing. Quantity must lie between 0.01 and
    /// 999999, so 0.005 gets a validation warning. The line is built by the invoice service in the
    /// selected customer's language and placed at the next position.
    /// </summary>
    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var product = ProductQuickBox.SelectedItem as Product;
        if (product == null && !string.IsNullOrWhiteSpace(ProductQuickBox.Text))
        {
            var typed = ProductQuickBox.Text.Trim();
            product = _productList.FirstOrDefault(p =>
                string.Equals(p.Sku, typed, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(p.NameDe, typed, StringComparison.CurrentCultureIgnoreCase));
        }
        if (product == null)
        {
            WindowHelpers.Warning(this, UiText.T("Product"), UiText.T("Validation"));
            return;
        }

        try
        {
            var quantity = WindowHelpers.ParseDecimal(QuantityQuickBox.Text, UiText.T("Quantity"));
            if (quantity < 0.01m || quantity > 999999m)
            {
                // Both parse errors and this range error land in the catch below and are shown as
                // a validation warning.
                throw new InvalidOperationException(UiText.T("Quantity") + ": 0.01–999999");
            }
            var line = _services.InvoiceService.CreateLineFromProduct(
                product,
                SelectedCustomer()?.Language ?? _invoice.Language,
                quantity,
                _invoice.VatApplied);
            line.Position = _lines.Count + 1;
            _lines.Add(line);
            LinesGrid.SelectedItem = line;
            LinesGrid.ScrollIntoView(line);
            // Resets the quantity box to 1 for the next quick add.
            QuantityQuickBox.Text = "1";
            RecalculatePreview();
            ProductQuickBox.Focus();
        }
        catch (Exception ex)
        {
            WindowHelpers.Warning(this, ex.Message, UiText.T("Validation"));
        }
    }

    /// <summary>
    /// Enter in the quick box acts like the add button, and Handled stops further processing of
    /// that Enter.
    /// </summary>
    private void QuickProduct_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _busy)
        {
            return;
        }

        AddProduct_Click(sender, e);
        e.Handled = true;
    }

    /// <summary>
    /// Adds a product-less line of one piece with placeholder text and the default unit price. Its
    /// VAT rate comes from the invoice service's default for the invoice's VAT flag.
    /// </summary>
    private void AddFreeLine_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var line = new InvoiceLine
        {
            Position = _lines.Count + 1,
            Text = UiText.T("NewLineText"),
            Quantity = 1,
            Unit = UiText.T("DefaultUnitPiece"),
            VatRate = _services.InvoiceService.DefaultVatRateForNewLine(_invoice.VatApplied)
        };
        _lines.Add(line);
        LinesGrid.SelectedItem = line;
        RecalculatePreview();
    }

    /// <summary>
    /// A document-discount line carries its value in DiscountAmount, with quantity 1 and zero price
    /// and VAT. LinesGrid_BeginningEdit then blocks edits to its item number, quantity, unit, price
    /// and VAT cells.
    /// </summary>
    private void AddDiscountLine_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var line = new InvoiceLine
        {
            Position = _lines.Count + 1,
            LineType = DocumentLineType.DocumentDiscount,
            ItemNo = "RABATT",
            Text = UiText.T("NewDocumentDiscountText"),
            Quantity = 1,
            Unit = string.Empty,
            UnitPrice = 0,
            DiscountMode = DiscountType.Amount,
            DiscountAmount = 0,
            VatRate = 0
        };
        _lines.Add(line);
        LinesGrid.SelectedItem = line;
        RecalculatePreview();
    }

    private void EditDescription_Click(object sender, RoutedEventArgs e)
    {
        EditSelectedDescription();
    }

    /// <summary>
    /// First commits any open cell or row edit, so the editor and the grid do not hold the same
    /// line at once; if an edit stays open, nothing happens. On confirmation, the new description
    /// is stored and the grid is refreshed when no edit is open.
    /// </summary>
    private void EditSelectedDescription()
    {
        if (_busy || LinesGrid.SelectedItem is not InvoiceLine line)
        {
            return;
        }

        if (!CommitLineEdits())
        {
            return;
        }

        if (RichTextEditorWindow.TryEdit(
                this,
                line.Description,
                SelectedCustomer()?.Language ?? _invoice.Language,
                out var description))
        {
            line.Description = description;
            RefreshLinesGridWhenSafe();
        }
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        RemoveSelectedLine();
    }

    /// <summary>
    /// Removes the selected line and renumbers the rest from 1 so positions have no gaps: removing
    /// position 2 of 4 turns old 3 and 4 into 2 and 3. The selection moves to the line now at the
    /// same index, or to the last line if the last one was removed.
    /// </summary>
    private void RemoveSelectedLine()
    {
        if (_busy || LinesGrid.SelectedItem is not InvoiceLine line)
        {
            return;
        }

        var index = _lines.IndexOf(line);
        _lines.Remove(line);
        for (var i = 0; i < _lines.Count; i++)
        {
            _lines[i].Position = i + 1;
        }

        if (_lines.Count > 0)
        {
            LinesGrid.SelectedIndex = Math.Min(index, _lines.Count - 1);
        }

        RecalculatePreview();
        UpdateLineActions();
    }

    private void LinesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateLineActions();
    }

    /// <summary>
    /// SelectionChanged can fire during InitializeComponent, before every named control is
    /// assigned, so missing controls cause an early return.
    /// </summary>
    private void UpdateLineActions()
    {
        if (EditDescriptionButton is null ||
            RemoveLineButton is null ||
            TakeOverButton is null)
        {
            return;
        }

        var selected = LinesGrid?.SelectedItem is InvoiceLine;
        EditDescriptionButton.IsEnabled = !_busy && selected;
        RemoveLineButton.IsEnabled = !_busy && selected;
        TakeOverButton.IsEnabled = !_busy &&
            ProposalPanel.Visibility == Visibility.Visible && _lines.Count > 0;
    }

    /// <summary>
    /// While busy, no cell may enter edit mode. For document-discount lines, edits are refused on
    /// columns whose SortMemberPath names item number, quantity, unit, price or VAT rate. This only
    /// works if those columns set SortMemberPath to the property names.
    /// </summary>
    private void LinesGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (_busy)
        {
            e.Cancel = true;
            return;
        }

        if (e.Row.Item is not InvoiceLine line || line.LineType != DocumentLineType.DocumentDiscount)
        {
            return;
        }

        var path = e.Column.SortMemberPath;
        if (path is nameof(InvoiceLine.ItemNo) or nameof(InvoiceLine.Quantity) or
            nameof(InvoiceLine.Unit) or nameof(InvoiceLine.UnitPrice) or
            nameof(InvoiceLine.VatRate))
        {
            e.Cancel = true;
        }
    }

    private void LinesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred, because the edited value is not yet written to the line when this event fires;
        // Background priority runs after the binding update.
        Dispatcher.BeginInvoke(new Action(RecalculatePreview), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void LinesGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // ContextIdle ranks below Background, so a row commit is recalculated after any pending
        // cell recalculation.
        Dispatcher.BeginInvoke(new Action(RecalculatePreview), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void LineOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Uses the same deferral for combo changes inside the grid, such as line type or discount
        // mode.
        Dispatcher.BeginInvoke(new Action(RecalculatePreview), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Double-clicking the description cell opens the rich-text editor. On another editable cell it
    /// starts editing, unless a cell or row edit is already open.
    /// </summary>
    private void LinesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_busy || LinesGrid.SelectedItem is not InvoiceLine)
        {
            return;
        }

        if (LinesGrid.CurrentColumn?.SortMemberPath is nameof(InvoiceLine.Description))
        {
            EditSelectedDescription();
            e.Handled = true;
            return;
        }

        var column = LinesGrid.CurrentColumn;
        if (column is not null && !column.IsReadOnly && !HasActiveLineEditTransaction())
        {
            LinesGrid.BeginEdit();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The grid's ItemCollection implements IEditableCollectionView. Calling Items.Refresh during
    /// an open add or edit transaction throws, so callers check this first.
    /// </summary>
    private bool HasActiveLineEditTransaction()
    {
        IEditableCollectionView view = LinesGrid.Items;
        return view is not null && (view.IsAddingNew || view.IsEditingItem);
    }

    /// <summary>
    /// Commits the cell, then the row, since the row commit takes in the cell's value. Returns
    /// false when validation kept an edit open.
    /// </summary>
    private bool CommitLineEdits()
    {
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        return !HasActiveLineEditTransaction();
    }

    private void RefreshLinesGridWhenSafe()
    {
        if (HasActiveLineEditTransaction())
        {
            return;
        }

        LinesGrid.Items.Refresh();
    }

    /// <summary>
    /// Wraps the grid's own line objects in a throwaway Invoice, so any per-line values the
    /// calculator sets land on the lines the grid shows; invoice-level totals are discarded. A
    /// failure is logged as a warning and leaves the previous figures in place.
    /// </summary>
    private void RecalculatePreview()
    {
        if (_recalculating)
        {
            return;
        }

        _recalculating = true;
        try
        {
            var preview = new Invoice
            {
                Lines = _lines.ToList()
            };
            _services.Calculator.Recalculate(preview, _invoice.VatApplied);
            RefreshLinesGridWhenSafe();
        }
        catch (Exception ex)
        {
            AppLog.Warning($"Invoice AI proposal recalculation in WPF skipped: {ex.Message}");
        }
        finally
        {
            _recalculating = false;
        }
    }

    /// <summary>
    /// Commits open edits and recalculates, so the copied totals are current, then requires a
    /// customer and at least one line. Lines are copied into new objects numbered 1..n, with null
    /// text fields turned into empty strings and blank text replaced by the placeholder, so later
    /// grid edits cannot change the result. An empty due date falls back to the invoice's, and
    /// blank notes become null.
    /// </summary>
    private void TakeOver_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitLineEdits())
        {
            return;
        }

        RecalculatePreview();
        var customer = SelectedCustomer();
        if (customer is null)
        {
            WindowHelpers.Warning(
                this,
                UiText.T("InvoiceAiCustomerRequired"),
                UiText.T("InvoiceAiTitle"));
            return;
        }

        if (_lines.Count == 0)
        {
            WindowHelpers.Warning(
                this,
                UiText.T("InvoiceAiNoLines"),
                UiText.T("InvoiceAiTitle"));
            return;
        }

        var lines = _lines
            .Select((line, index) => new InvoiceLine
            {
                ProductId = line.ProductId,
                Position = index + 1,
                LineType = line.LineType,
                ItemNo = line.ItemNo ?? string.Empty,
                Text = string.IsNullOrWhiteSpace(line.Text) ? UiText.T("NewLineText") : line.Text,
                Description = line.Description ?? string.Empty,
                Quantity = line.Quantity,
                Unit = line.Unit ?? string.Empty,
                UnitPrice = line.UnitPrice,
                DiscountMode = line.DiscountMode,
                DiscountPercent = line.DiscountPercent,
                DiscountAmount = line.DiscountAmount,
                VatRate = line.VatRate,
                LineNet = line.LineNet,
                LineVat = line.LineVat,
                LineGross = line.LineGross
            })
            .ToArray();

        DraftResult = new InvoiceAiDraftResult(
            customer.Id,
            DateOnly.FromDateTime(DueDatePicker.SelectedDate ?? _invoice.DueDate.ToDateTime(TimeOnly.MinValue)),
            string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
            lines);
        DialogResult = true;
    }

    /// <summary>
    /// Prefers the selected id, looked up in _customerList, and falls back to SelectedItem when
    /// SelectedValue is not an int.
    /// </summary>
    private Customer? SelectedCustomer()
    {
        if (CustomerBox.SelectedValue is int id)
        {
            return _customerList.FirstOrDefault(x => x.Id == id);
        }

        return CustomerBox.SelectedItem as Customer;
    }

    /// <summary>
    /// Clamps the percentage to 0..100, so 120 shows as 100. Stages not listed fall back to the
    /// preparing text.
    /// </summary>
    private void UpdateProgress(InvoiceDraftProgress progress)
    {
        if (!IsLoaded)
        {
            return;
        }

        Progress.Value = Math.Clamp(progress.Percentage, 0, 100);
        StatusText.Text = progress.Stage switch
        {
            InvoiceDraftStage.Preparing => UiText.T("InvoiceAiStatusPreparing"),
            InvoiceDraftStage.LoadingModel => UiText.T("InvoiceAiStatusLoadingModel"),
            InvoiceDraftStage.UnderstandingRequest => UiText.T("InvoiceAiStatusUnderstanding"),
            InvoiceDraftStage.MatchingRecords => UiText.T("InvoiceAiStatusMatching"),
            InvoiceDraftStage.BuildingProposal => UiText.T("InvoiceAiStatusBuilding"),
            InvoiceDraftStage.Completed => UiText.T("InvoiceAiStatusComplete"),
            _ => UiText.T("InvoiceAiStatusPreparing")
        };
    }

    /// <summary>
    /// Enables or disables all inputs together; take-over also needs a visible proposal with lines.
    /// The wait cursor is set app-wide through Mouse.OverrideCursor, which is why Closed clears it.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RequestBox.IsEnabled = !busy;
        GenerateButton.IsEnabled = !busy;
        CustomerBox.IsEnabled = !busy;
        DueDatePicker.IsEnabled = !busy;
        NotesBox.IsEnabled = !busy;
        ProductQuickBox.IsEnabled = !busy;
        QuantityQuickBox.IsEnabled = !busy;
        AddProductButton.IsEnabled = !busy;
        AddFreeLineButton.IsEnabled = !busy;
        AddDiscountLineButton.IsEnabled = !busy;
        LinesGrid.IsEnabled = !busy;
        TakeOverButton.IsEnabled = !busy && ProposalPanel.Visibility == Visibility.Visible && _lines.Count > 0;
        UpdateLineActions();
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    /// <summary>
    /// Combo item that pairs an enum value with its localized label. ToString makes the label
    /// appear without a display template.
    /// </summary>
    public sealed record LineTypeOption(DocumentLineType Value, string Text)
    {
        public override string ToString() => Text;
    }

    public sealed record DiscountOption(DiscountType Value, string Text)
    {
        public override string ToString() => Text;
    }
}
