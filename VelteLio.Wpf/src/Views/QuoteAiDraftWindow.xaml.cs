/*
 * Turns a free-text request into an editable quote draft and hands the edited result back to the
 * caller. GenerateAsync asks QuoteDraftAssistantService for a proposal, or builds a canned one in
 * UI-test mode, and ShowProposal copies it into the grid's line collection. Every later edit
 * reruns RecalculatePreview, which runs the quote service's Recalculate over those same line
 * objects. TakeOver_Click commits pending grid edits, checks for a customer and at least one line,
 * copies everything into a QuoteAiDraftResult and closes with DialogResult true. While a
 * generation runs, _busy blocks every editing handler, and closing the window cancels the shared
 * token.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Result read by the caller after DialogResult is true; Lines holds new QuoteLine objects built in
/// TakeOver_Click, separate from the instances shown in the grid.
/// </summary>
internal sealed record QuoteAiDraftResult(
    int CustomerId,
    DateOnly ValidUntil,
    string Notes,
    IReadOnlyList<QuoteLine> Lines);

public partial class QuoteAiDraftWindow : Window
{
    /// <summary>
    /// Source quote, only read here for defaults: dates, customer, VAT flag, language and notes.
    /// </summary>
    private readonly Quote _quote;
    private readonly AppServices _services;
    private readonly QuoteDraftAssistantService _assistantService;
    private readonly IReadOnlyList<Customer> _customerList;
    private readonly IReadOnlyList<Product> _productList;
    /// <summary>
    /// Backing collection of LinesGrid; add and remove code keeps Position 1-based and consecutive.
    /// </summary>
    private readonly ObservableCollection<QuoteLine> _lines = [];
    /// <summary>
    /// One token source for the window's lifetime; it is cancelled only when closing during a
    /// generation, and disposed in the Closed handler.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// True while a proposal is being generated; every editing handler returns early while it is
    /// set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Guards RecalculatePreview against nested runs while one is already in progress.
    /// </summary>
    private bool _recalculating;

    /// <summary>
    /// Choices for the line-type column; the record's ToString supplies the localized label.
    /// </summary>
    public IReadOnlyList<LineTypeOption> LineTypeOptions { get; }

    public IReadOnlyList<DiscountOption> DiscountOptions { get; }

    /// <summary>
    /// Stays null unless TakeOver_Click succeeds.
    /// </summary>
    internal QuoteAiDraftResult? DraftResult { get; private set; }

    public QuoteAiDraftWindow(AppServices services, Quote quote)
    {
        InitializeComponent();
        _services = services;
        _quote = quote;
        _assistantService = new QuoteDraftAssistantService(
            services.Customers,
            services.Products,
            services.QuoteService);
        // Fixed for the window's lifetime, so a customer id from the proposal only selects if it
        // is in this list.
        _customerList = LoadCustomers(quote.CustomerId);
        // Same product list backs the quick-add box and the UI-test stub; sorted by German name,
        // then SKU, case-insensitively in the current culture.
        _productList = services.Products.GetAll(false)
            .OrderBy(product => product.NameDe, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(product => product.Sku, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        LineTypeOptions =
        [
            new(DocumentLineType.Standard, UiText.T("LineTypeStandard")),
            new(DocumentLineType.DocumentDiscount, UiText.T("LineTypeDocumentDiscount"))
        ];
        DiscountOptions =
        [
            new(DiscountType.Percent, UiText.T("DiscountTypePercent")),
            new(DiscountType.Amount, UiText.T("DiscountTypeAmount"))
        ];

        ApplyLocalizedText();
        CustomerBox.ItemsSource = _customerList;
        // Lets integer customer ids be assigned through SelectedValue, which ShowProposal and
        // SelectedCustomer rely on.
        CustomerBox.SelectedValuePath = nameof(Customer.Id);
        ProductQuickBox.ItemsSource = _productList;
        ProductQuickBox.SelectedIndex = ProductQuickBox.Items.Count > 0 ? 0 : -1;
        LinesGrid.ItemsSource = _lines;
        // The VAT column is only meaningful when the quote applies VAT.
        VatRateColumn.Visibility = quote.VatApplied ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = UiText.T("QuoteAiStatusReady");
        UpdateLineActions();

        // Cancelling makes the awaited CreateProposalAsync end with OperationCanceledException,
        // which GenerateAsync swallows.
        Closing += (_, _) =>
        {
            if (_busy)
                _cts.Cancel();
        };
        // GenerateAsync skips SetBusy(false) once the window is unloaded, so the wait cursor is
        // cleared here instead.
        Closed += (_, _) =>
        {
            Mouse.OverrideCursor = null;
            _cts.Dispose();
        };
        Loaded += (_, _) => RequestBox.Focus();
    }

    private void ApplyLocalizedText()
    {
        Title = UiText.T("QuoteAiTitle");
        TitleText.Text = UiText.T("QuoteAiTitle");
        IntroText.Text = UiText.T("QuoteAiIntro");
        RequestLabel.Text = UiText.T("QuoteAiRequestLabel");
        GenerateButton.Content = UiText.T("QuoteAiGenerate");
        ProposalTitle.Text = UiText.T("QuoteAiProposalHeadline");
        ProposalCustomerLabel.Text = UiText.T("QuoteAiProposalCustomer");
        ProposalValidUntilLabel.Text = UiText.T("QuoteAiProposalValidUntil");
        ProposalNotesLabel.Text = UiText.T("QuoteAiProposalNotes");
        AddProductButton.Content = UiText.T("AddProductLine");
        AddFreeLineButton.Content = UiText.T("AddCustomLine");
        AddDiscountLineButton.Content = UiText.T("AddDocumentDiscountLine");
        EditDescriptionButton.Content = UiText.T("EditDescription");
        RemoveLineButton.Content = UiText.T("RemoveLine");
        TakeOverButton.Content = UiText.T("QuoteAiTakeOver");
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

    private IReadOnlyList<Customer> LoadCustomers(int selectedId)
    {
        // Include an inactive selected customer so loading an existing draft
        // never silently changes the quote's customer binding on takeover.
        var customers = _services.Customers.GetAll(false).ToList();
        // Looks up by id only for a positive id missing from the list; if GetById returns null,
        // the list is used unchanged.
        if (selectedId > 0 && customers.All(x => x.Id != selectedId))
        {
            var selected = _services.Customers.GetById(selectedId);
            if (selected is not null)
                customers.Add(selected);
        }

        return customers.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Async void is needed for the event signature; GenerateAsync catches the exceptions of the
    /// proposal call itself.
    /// </summary>
    private async void Generate_Click(object sender, RoutedEventArgs e)
        => await GenerateAsync();

    private async Task GenerateAsync()
    {
        // Ignores repeated clicks while a generation is still running.
        if (_busy)
            return;
        if (string.IsNullOrWhiteSpace(RequestBox.Text))
        {
            WindowHelpers.Info(this, UiText.T("QuoteAiRequestRequired"), UiText.T("QuoteAiTitle"));
            RequestBox.Focus();
            return;
        }

        SetBusy(true);
        // Hiding the panel disables take-over, so lines from an earlier proposal cannot be taken
        // over during regeneration or after a failure.
        ProposalPanel.Visibility = Visibility.Collapsed;
        TakeOverButton.IsEnabled = false;
        Progress.Value = 0;
        try
        {
            // Progress<T> posts callbacks to the context it was created on, here the UI thread, so
            // UpdateProgress can touch controls.
            var progress = new Progress<QuoteDraftProgress>(UpdateProgress);
            QuoteDraftProposal proposal;
            if (UiTestRuntime.UseAssistantStub)
            {
                proposal = CreateUiTestProposal();
            }
            else
            {
                // Language prefers the loaded customer's language and falls back to the quote's
                // own language.
                proposal = await _assistantService.CreateProposalAsync(
                    RequestBox.Text.Trim(),
                    _quote.QuoteDate,
                    _quote.ValidUntil,
                    _quote.CustomerId,
                    _quote.VatApplied,
                    _quote.Customer?.Language ?? _quote.Language,
                    progress,
                    _cts.Token);
            }

            // The window may have closed during the await; the proposal is then dropped.
            if (IsLoaded)
                ShowProposal(proposal);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // The failure is always logged; the status text and warning appear only while the
            // window is open. The panel stays collapsed, so nothing can be taken over.
            AppLog.Error("Quote AI proposal generation failed in WPF.", ex);
            if (!IsLoaded)
                return;
            StatusText.Text = UiText.T("QuoteAiFailed");
            WindowHelpers.Warning(this, UiText.T("QuoteAiFailed"), UiText.T("QuoteAiTitle"));
        }
        finally
        {
            // Controls are only touched while loaded; after close, the Closed handler resets the
            // cursor.
            if (IsLoaded)
                SetBusy(false);
        }
    }

    /// <summary>
    /// Uses the first customer and the first product with quantity 2, through the same
    /// CreateLineFromProduct as manual adds. An empty list throws, and GenerateAsync reports that
    /// as a failure.
    /// </summary>
    private QuoteDraftProposal CreateUiTestProposal()
    {
        var customer = _customerList.FirstOrDefault()
            ?? throw new InvalidOperationException("The UI-test assistant stub requires an active customer.");
        var product = _productList.FirstOrDefault()
            ?? throw new InvalidOperationException("The UI-test assistant stub requires an active product.");
        var prepared = _services.QuoteService.CreateLineFromProduct(
            product,
            customer.Language,
            2m,
            _quote.VatApplied);
        return new QuoteDraftProposal(
            customer.Id,
            customer.Name,
            _quote.ValidUntil,
            "Automatisierter UI-Test: KI-Vorschlag geprüft",
            [
                new QuoteDraftLineProposal(
                    product.Id,
                    product.NameDe,
                    prepared.ItemNo,
                    prepared.Text,
                    prepared.Description,
                    prepared.Quantity,
                    prepared.Unit,
                    prepared.UnitPrice,
                    prepared.DiscountMode,
                    prepared.DiscountValue,
                    prepared.VatRate,
                    false)
            ]);
    }

    private void ShowProposal(QuoteDraftProposal proposal)
    {
        // Customer rule: a resolved id wins; with no id and a blank query, the quote's customer is
        // kept; a query that resolved to nothing clears the selection, so TakeOver_Click will
        // demand a choice.
        if (proposal.CustomerId.HasValue)
            CustomerBox.SelectedValue = proposal.CustomerId.Value;
        else if (string.IsNullOrWhiteSpace(proposal.CustomerQuery))
            CustomerBox.SelectedValue = _quote.CustomerId;
        else
            CustomerBox.SelectedIndex = -1;

        // The picker needs a DateTime, so the DateOnly becomes midnight of that day.
        ValidUntilPicker.SelectedDate = proposal.ValidUntil.ToDateTime(TimeOnly.MinValue);
        NotesBox.Text = string.IsNullOrWhiteSpace(proposal.Notes) ? _quote.Notes ?? string.Empty : proposal.Notes;
        // Replaces all current lines and makes every proposed line Standard. DiscountValue goes to
        // the field that matches its mode and the other is zeroed: Percent with 10 gives
        // DiscountPercent 10 and DiscountAmount 0.
        _lines.Clear();
        foreach (var line in proposal.Lines)
        {
            _lines.Add(new QuoteLine
            {
                ProductId = line.ProductId,
                Position = _lines.Count + 1,
                LineType = DocumentLineType.Standard,
                ItemNo = line.ItemNo,
                Text = line.Text,
                Description = line.Description,
                Quantity = line.Quantity,
                Unit = line.Unit,
                UnitPrice = line.UnitPrice,
                DiscountMode = line.DiscountMode,
                DiscountPercent = line.DiscountMode == DiscountType.Percent ? line.DiscountValue : decimal.Zero,
                DiscountAmount = line.DiscountMode == DiscountType.Amount ? line.DiscountValue : decimal.Zero,
                VatRate = line.VatRate
            });
        }

        ProposalPanel.Visibility = Visibility.Visible;
        // Recalculates once the lines are in place, then selects the first line and enables
        // take-over only when a line exists.
        RecalculatePreview();
        LinesGrid.SelectedIndex = _lines.Count > 0 ? 0 : -1;
        TakeOverButton.IsEnabled = _lines.Count > 0;
        UpdateLineActions();
        // Forces a full bar, since reported progress may stop short of 100.
        Progress.Value = 100;
        StatusText.Text = UiText.T("QuoteAiStatusComplete");
    }

    private void CustomerBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
    }

    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Without a picked item, the typed text is matched against the SKU, the German name, or
        // the "SKU · name" form, case-insensitively; typing "abc-1" matches SKU "ABC-1". The first
        // match wins.
        var selected = ProductQuickBox.SelectedItem as Product;
        if (selected is null && !string.IsNullOrWhiteSpace(ProductQuickBox.Text))
        {
            var typed = ProductQuickBox.Text.Trim();
            selected = _productList.FirstOrDefault(candidate =>
                string.Equals(candidate.Sku, typed, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(candidate.NameDe, typed, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(candidate.Sku + " · " + candidate.NameDe, typed, StringComparison.CurrentCultureIgnoreCase));
        }

        if (selected is null)
        {
            WindowHelpers.Warning(this, UiText.T("Product"), UiText.T("Validation"));
            ProductQuickBox.Focus();
            return;
        }

        decimal quantity;
        try
        {
            quantity = WindowHelpers.ParseDecimal(QuantityQuickBox.Text, UiText.T("Quantity"));
            // Accepted range is 0.01 to 999999 inclusive, so 0.005 is rejected. Throwing here
            // reuses the parse-error warning path.
            if (quantity < 0.01m || quantity > 999999m)
                throw new InvalidOperationException(UiText.T("Quantity") + ": 0.01–999999");
        }
        catch (Exception ex)
        {
            WindowHelpers.Warning(this, ex.Message, UiText.T("Validation"));
            QuantityQuickBox.Focus();
            QuantityQuickBox.SelectAll();
            return;
        }

        try
        {
            var customer = SelectedCustomer();
            // Uses the selected customer's language, or the quote's language when none is
            // selected, and appends the line at the end.
            var line = _services.QuoteService.CreateLineFromProduct(
                selected, customer?.Language ?? _quote.Language, quantity, _quote.VatApplied);
            line.Position = _lines.Count + 1;
            _lines.Add(line);
            LinesGrid.SelectedItem = line;
            LinesGrid.ScrollIntoView(line);
            // Resets quantity to 1 and refocuses the product box for the next quick entry.
            QuantityQuickBox.Text = "1";
            RecalculatePreview();
            ProductQuickBox.Focus();
        }
        catch (Exception ex)
        {
            WindowHelpers.Warning(this, ex.Message, UiText.T("Validation"));
        }
    }

    private void QuickProduct_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the quick-add box acts like the Add button; Handled stops further key
        // processing.
        if (e.Key != Key.Enter || _busy)
            return;
        AddProduct_Click(sender, e);
        e.Handled = true;
    }

    private void AddFreeLine_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Free line: appended at the end with quantity 1, a default unit and the service's default
        // VAT rate for the quote's VAT setting; price and discount keep QuoteLine defaults.
        var line = new QuoteLine
        {
            Position = _lines.Count + 1,
            Text = UiText.T("NewLineText"),
            Quantity = 1,
            Unit = UiText.T("DefaultUnitPiece"),
            VatRate = _services.QuoteService.DefaultVatRateForNewLine(_quote.VatApplied)
        };
        _lines.Add(line);
        LinesGrid.SelectedItem = line;
        LinesGrid.ScrollIntoView(line);
        RecalculatePreview();
    }

    private void AddDiscountLine_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Document-discount line with a fixed item number, amount mode with zero amount and zero
        // VAT; LinesGrid_BeginningEdit locks its item, quantity, unit, price and VAT cells.
        var line = new QuoteLine
        {
            Position = _lines.Count + 1,
            LineType = DocumentLineType.DocumentDiscount,
            ItemNo = "RABATT",
            Text = UiText.T("NewDocumentDiscountText"),
            Quantity = 1,
            Unit = string.Empty,
            UnitPrice = 0m,
            DiscountMode = DiscountType.Amount,
            DiscountAmount = 0m,
            VatRate = 0m
        };
        _lines.Add(line);
        LinesGrid.SelectedItem = line;
        LinesGrid.ScrollIntoView(line);
        RecalculatePreview();
    }

    private void EditDescription_Click(object sender, RoutedEventArgs e)
        => EditSelectedDescription();

    private void EditSelectedDescription()
    {
        if (_busy || LinesGrid.SelectedItem is not QuoteLine line)
            return;
        // Pending grid edits are committed first; if the row is still in edit mode, the editor is
        // not opened.
        if (!CommitLineEdits())
            return;
        // The description changes only when the editor reports success; cancelling leaves it as it
        // was.
        if (!RichTextEditorWindow.TryEdit(this, line.Description, SelectedCustomer()?.Language ?? _quote.Language, out var result))
            return;

        line.Description = result;
        RefreshLinesGridWhenSafe();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
        => RemoveSelectedLine();

    private void RemoveSelectedLine()
    {
        if (_busy || LinesGrid.SelectedItem is not QuoteLine line)
            return;
        // The old index is kept so the selection stays in place. Removing position 3 of 3 gives
        // index 2, two lines remain, and index 1 is selected after renumbering to 1..2.
        var index = _lines.IndexOf(line);
        _lines.Remove(line);
        for (var i = 0; i < _lines.Count; i++)
            _lines[i].Position = i + 1;
        if (_lines.Count > 0)
            LinesGrid.SelectedIndex = Math.Min(index, _lines.Count - 1);
        RecalculatePreview();
        UpdateLineActions();
    }

    private void LinesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateLineActions();

    private void UpdateLineActions()
    {
        // Returns early while any of these named controls is still null, such as when a selection
        // event fires during InitializeComponent.
        if (EditDescriptionButton is null ||
            RemoveLineButton is null ||
            TakeOverButton is null)
            return;
        var selected = LinesGrid?.SelectedItem is QuoteLine;
        EditDescriptionButton.IsEnabled = !_busy && selected;
        RemoveLineButton.IsEnabled = !_busy && selected;
        // Take-over needs a visible proposal with at least one line, the same rule SetBusy uses.
        TakeOverButton.IsEnabled = !_busy && ProposalPanel.Visibility == Visibility.Visible && _lines.Count > 0;
    }

    private void LinesGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // No cell editing while a generation runs.
        if (_busy)
        {
            e.Cancel = true;
            return;
        }

        if (e.Row.Item is not QuoteLine line || line.LineType != DocumentLineType.DocumentDiscount)
            return;

        // Columns are identified by SortMemberPath. For discount lines, only the listed fields are
        // locked; their other columns stay editable.
        var property = e.Column.SortMemberPath;
        if (property is nameof(QuoteLine.ItemNo) or
            nameof(QuoteLine.Quantity) or
            nameof(QuoteLine.Unit) or
            nameof(QuoteLine.UnitPrice) or
            nameof(QuoteLine.VatRate))
            e.Cancel = true;
    }

    /// <summary>
    /// Deferred so it runs after the edited value reaches the line; row commits use ContextIdle,
    /// which is lower than Background, so they recalculate after pending cell updates.
    /// </summary>
    private void LinesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(RecalculatePreview, DispatcherPriority.Background);

    private void LinesGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(RecalculatePreview, DispatcherPriority.ContextIdle);

    private void LineOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => Dispatcher.BeginInvoke(RecalculatePreview, DispatcherPriority.Background);

    private void LinesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_busy || LinesGrid.SelectedItem is not QuoteLine)
            return;
        // Double-clicking the Description column opens the rich-text editor; any other editable
        // column starts a grid edit, unless an edit is already open.
        if (LinesGrid.CurrentColumn?.SortMemberPath == nameof(QuoteLine.Description))
        {
            EditSelectedDescription();
            e.Handled = true;
        }
        else if (LinesGrid.CurrentColumn is { IsReadOnly: false } && !HasActiveLineEditTransaction())
        {
            LinesGrid.BeginEdit();
            e.Handled = true;
        }
    }

    private bool HasActiveLineEditTransaction()
    {
        System.ComponentModel.IEditableCollectionView items = LinesGrid.Items;
        // The grid's item view reports an open add or edit transaction through these flags.
        return items is not null && (items.IsAddingNew || items.IsEditingItem);
    }

    private bool CommitLineEdits()
    {
        // Cell first, then row, so the cell value is in place before the row commits. A row that
        // stays in edit mode, such as after a validation error, makes this return false.
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        return !HasActiveLineEditTransaction();
    }

    private void RefreshLinesGridWhenSafe()
    {
        // WPF's Items.Refresh throws InvalidOperationException during an AddNew or EditItem
        // transaction, so the refresh is skipped then.
        if (HasActiveLineEditTransaction())
            return;
        LinesGrid.Items.Refresh();
    }

    private void RecalculatePreview()
    {
        if (_recalculating)
            return;

        _recalculating = true;
        try
        {
            // The temporary quote holds the same line objects as the grid, so whatever Recalculate
            // sets on the lines shows up there; the quote itself is discarded.
            var draft = new Quote { Lines = _lines.ToList() };
            _services.QuoteService.Recalculate(draft, _quote.VatApplied);
            RefreshLinesGridWhenSafe();
        }
        catch (Exception ex)
        {
            // A failed recalculation, such as from a half-edited value, is logged and skipped so
            // editing can continue.
            AppLog.Warning($"Quote AI proposal recalculation in WPF skipped: {ex.Message}");
        }
        finally
        {
            _recalculating = false;
        }
    }

    private void TakeOver_Click(object sender, RoutedEventArgs e)
    {
        // The order matters: commit pending edits, recalculate so the totals match them, then
        // validate customer and lines.
        if (!CommitLineEdits())
            return;
        RecalculatePreview();
        var customer = SelectedCustomer();
        if (customer is null)
        {
            WindowHelpers.Warning(this, UiText.T("QuoteAiCustomerRequired"), UiText.T("QuoteAiTitle"));
            return;
        }
        if (_lines.Count == 0)
        {
            WindowHelpers.Warning(this, UiText.T("QuoteAiNoLines"), UiText.T("QuoteAiTitle"));
            return;
        }

        // Copies each line with renumbered positions, null strings turned into empty ones, blank
        // text replaced by the default line text, and the computed totals.
        var lines = _lines.Select((line, index) => new QuoteLine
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
        }).ToArray();

        DraftResult = new QuoteAiDraftResult(
            customer.Id,
            DateOnly.FromDateTime(ValidUntilPicker.SelectedDate ?? _quote.ValidUntil.ToDateTime(TimeOnly.MinValue)),
            string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
            lines);
        DialogResult = true;
    }

    /// <summary>
    /// Resolves the id through _customerList and falls back to SelectedItem when SelectedValue is
    /// not an int; returns null when nothing is selected.
    /// </summary>
    private Customer? SelectedCustomer() =>
        CustomerBox.SelectedValue is int id
            ? _customerList.FirstOrDefault(x => x.Id == id)
            : CustomerBox.SelectedItem as Customer;

    private void UpdateProgress(QuoteDraftProgress progress)
    {
        // Late callbacks after the window closed are ignored.
        if (!IsLoaded)
            return;
        // Out-of-range values are clamped, so 130 shows as 100 and -5 as 0; an unknown stage shows
        // the preparing text.
        Progress.Value = Math.Clamp(progress.Percentage, 0, 100);
        StatusText.Text = progress.Stage switch
        {
            QuoteDraftStage.Preparing => UiText.T("QuoteAiStatusPreparing"),
            QuoteDraftStage.LoadingModel => UiText.T("QuoteAiStatusLoadingModel"),
            QuoteDraftStage.UnderstandingRequest => UiText.T("QuoteAiStatusUnderstanding"),
            QuoteDraftStage.MatchingRecords => UiText.T("QuoteAiStatusMatching"),
            QuoteDraftStage.BuildingProposal => UiText.T("QuoteAiStatusBuilding"),
            QuoteDraftStage.Completed => UiText.T("QuoteAiStatusComplete"),
            _ => UiText.T("QuoteAiStatusPreparing")
        };
    }

    /// <summary>
    /// Toggles every input together; the take-over rule matches UpdateLineActions.
    /// Mouse.OverrideCursor applies to the whole application until reset here or in the Closed
    /// handler.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RequestBox.IsEnabled = !busy;
        GenerateButton.IsEnabled = !busy;
        CustomerBox.IsEnabled = !busy;
        ValidUntilPicker.IsEnabled = !busy;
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
    /// ToString returns Text, so the combo columns can show the localized label.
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
