/*
 * Drives the quote editor dialog: the constructor loads customers, products and the quote's lines
 * into controls, and the form state is copied back into the shared Quote object by
 * SyncQuoteFromForm. Any line change goes through RecalculatePreview, which syncs the lines, lets
 * the quote service recompute totals and refreshes the summary texts. Saving commits grid edits,
 * validates and persists the quote. When the quote has newly become Accepted, it then offers to
 * bill it as a standard or down-payment (Akonto) invoice before closing. A second tab lists
 * invoices created from the quote and opens each one read-only or editable, depending on its
 * financial state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class QuoteEditorWindow : Window
{
    private readonly AppServices _services;
    private readonly Quote _quote;
    private readonly bool _readOnly;
    private readonly UnsavedChangesGuard _unsavedChanges;
    private readonly string? _readOnlyReason;
    /// <summary>
    /// Working copy of the quote's lines that the grid edits directly; it is copied back into
    /// _quote.Lines on every sync rather than kept as the same list.
    /// </summary>
    private readonly ObservableCollection<QuoteLine> _lines;
    private readonly IReadOnlyList<Customer> _customerList;
    private readonly IReadOnlyList<Product> _products;
    /// <summary>
    /// Status as last stored, so saving can tell whether the quote has just become Accepted or was
    /// already Accepted before.
    /// </summary>
    private QuoteStatus _persistedStatus;
    /// <summary>
    /// Set when a save in this session moved the quote to Accepted and the billing question has not
    /// been answered yet; TrySaveQuote and TryHandleAcceptedQuoteBilling both read and clear it.
    /// </summary>
    private bool _acceptedBillingPromptPending;
    /// <summary>
    /// Stays false until the constructor has filled every control, so change handlers raised while
    /// the form is built do not recalculate against half-loaded state.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Reentrancy flag: recalculation refreshes the grid and texts, which can raise events that
    /// would call RecalculatePreview again.
    /// </summary>
    private bool _recalculating;

    public IReadOnlyList<QuoteLineTypeOption> LineTypeOptions { get; }
    public IReadOnlyList<QuoteDiscountOption> DiscountOptions { get; }
    public Invoice? CreatedInvoice { get; private set; }
    private IReadOnlyList<Invoice> _linkedInvoices = [];

    public QuoteEditorWindow(AppServices services, Quote quote, bool readOnly = false, string? reason = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(quote);
        // Guarantees a non-null list before it is copied into _lines and counted below.
        quote.Lines ??= [];
        InitializeComponent();
        // The lambda reads _readOnly when it is invoked, so it sees the value assigned a few lines
        // further down.
        _unsavedChanges = UnsavedChangesGuard.Attach(this, () => _readOnly);
        _services = services;
        _quote = quote;
        _readOnly = readOnly;
        _readOnlyReason = reason;
        _persistedStatus = quote.Status;
        _lines = new ObservableCollection<QuoteLine>(quote.Lines);
        // Needs _services, so it must come after the field assignment above.
        _customerList = LoadCustomers(quote.CustomerId);
        _products = services.Products.GetAll()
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
        BindHeader();
        // Binding the grid to _lines means adds and removes in the handlers show up without
        // rebinding.
        LinesGrid.ItemsSource = _lines;
        LinesGrid.IsReadOnly = _readOnly;
        LinesGrid.SelectedIndex = _lines.Count > 0 ? 0 : -1;
        ProductQuickBox.ItemsSource = _products;
        ProductQuickBox.SelectedIndex = ProductQuickBox.Items.Count > 0 ? 0 : -1;
        QuantityQuickBox.Text = "1";
        VatRateColumn.Visibility = quote.VatApplied ? Visibility.Visible : Visibility.Collapsed;
        LoadLinkedInvoices();
        // Only from here on may RecalculatePreview run; the call right after fills the summary for
        // the loaded lines.
        _uiReady = true;
        RecalculatePreview();
        UpdateLineActions();
        UpdateInvoiceActions();
        if (_readOnly)
            ApplyReadOnlyMode();
        Loaded += (_, _) => CustomerBox.Focus();
    }

    private void ApplyLocalizedText()
    {
        Title = _quote.Id == 0
            ? UiText.T("QuoteCreate")
            : string.Format(
                UiText.Culture,
                UiText.T("QuoteEditTitle"),
                _quote.QuoteNo);
        if (_readOnly)
            Title += " - " + UiText.T("ReadOnlyMode");

        TitleText.Text = _quote.Id == 0 ? UiText.T("QuoteCreate") : string.Format(UiText.Culture, UiText.T("QuoteEditTitle"), _quote.QuoteNo);
        // A caller-supplied reason wins over the generic read-only text.
        ReadonlyText.Text = _readOnly
            ? _readOnlyReason ?? UiText.T("QuoteReadOnlyReason")
            : string.Empty;
        HeaderPdfButton.Content = UiText.T("PdfCreate");
        FooterPdfButton.Content = UiText.T("PdfCreate");
        DetailsTab.Header = UiText.T("QuoteDetails");
        PositionsTab.Header = UiText.T("LineItems");
        InvoicesTab.Header = UiText.T("InvoicesForQuote");
        DetailsHeadline.Text = UiText.T("QuoteDetails");
        CustomerLabel.Text = UiText.T("Customer");
        StatusLabel.Text = UiText.T("Status");
        NumberLabel.Text = UiText.T("QuoteNo");
        QuoteDateLabel.Text = UiText.T("QuoteDate");
        ValidUntilLabel.Text = UiText.T("ValidUntil");
        DocumentTitleLabel.Text = UiText.T("Title");
        DetailsHintText.Text = UiText.T("InvoiceEditorHint");
        NotesLabel.Text = UiText.T("Notes");
        OverviewHeadline.Text = UiText.T("InvoiceOverview");
        OverviewStatusLabel.Text = UiText.T("Status");
        OverviewValidUntilLabel.Text = UiText.T("ValidUntil");
        OverviewTotalLabel.Text = UiText.T("GrandTotal");
        AddLineHeadline.Text = UiText.T("AddLineSection");
        ProductLabel.Text = UiText.T("Product");
        QuantityLabel.Text = UiText.T("Quantity");
        AddProductButton.Content = UiText.T("AddProductLine");
        AddLineHintText.Text = UiText.T("LineAddHint");
        AddFreeLineButton.Content = UiText.T("AddCustomLine");
        AddDiscountLineButton.Content = UiText.T("AddDocumentDiscountLine");
        EditDescriptionButton.Content = UiText.T("EditDescription");
        RemoveLineButton.Content = UiText.T("RemoveLine");
        AiDraftButtonText.Text = UiText.T("QuoteAiPrepareShort");
        AiDraftHintText.Text = UiText.T("QuoteAiButtonTip");
        AiDraftButton.ToolTip = UiText.T("QuoteAiButtonTip");
        PositionsSummaryHeadline.Text = UiText.T("QuoteSummary");
        SummarySubtotalLabel.Text = UiText.T("SubtotalNet");
        SummaryDiscountLabel.Text = UiText.T("Discount");
        SummaryVatLabel.Text = UiText.T("VatAmount");
        SummaryTotalLabel.Text = UiText.T("GrandTotal");
        LinesCardTitle.Text = UiText.T("LineItems");
        LinesGridHintText.Text = UiText.T("LineGridHint");
        PositionColumn.Header = UiText.T("Position");
        LineTypeColumn.Header = UiText.T("LineType");
        ItemNoColumn.Header = UiText.T("ItemNo");
        LineTextColumn.Header = UiText.T("Text");
        LineDescriptionColumn.Header = UiText.T("Description");
        QuantityColumn.Header = UiText.T("Quantity");
        UnitColumn.Header = UiText.T("Unit");
        UnitPriceColumn.Header = UiText.T("UnitPrice");
        DiscountModeColumn.Header = UiText.T("DiscountType");
        DiscountValueColumn.Header = UiText.T("DiscountValue");
        VatRateColumn.Header = UiText.T("VatPercent");
        LineTotalColumn.Header = UiText.T("Total");
        ProductQuickBox.ToolTip = UiText.T("Product");
        QuantityQuickBox.ToolTip = UiText.T("Quantity");
        InvoiceHintText.Text = UiText.T("InvoiceEditorHint");
        InvoicesCardTitle.Text = UiText.T("InvoicesForQuote");
        InvoicesOverviewHeadline.Text = UiText.T("InvoiceOverview");
        InvoiceNoColumn.Header = UiText.T("InvoiceNo");
        InvoiceDateColumn.Header = UiText.T("Date");
        InvoiceTypeColumn.Header = UiText.T("InvoiceType");
        InvoiceStatusColumn.Header = UiText.T("Status");
        InvoiceTotalColumn.Header = UiText.T("Total");
        InvoicePaidColumn.Header = UiText.T("PaidAmount");
        InvoiceOpenColumn.Header = UiText.T("OpenAmount");
        InvoiceCurrencyColumn.Header = UiText.T("Currency");
        InvoiceCountLabel.Text = UiText.T("InvoicesForQuote");
        InvoiceOpenLabel.Text = UiText.T("OpenAmount");
        InvoiceTotalLabel.Text = UiText.T("GrandTotal");
        OpenInvoiceButton.Content = UiText.T("OpenInvoice");
        SaveButton.Content = UiText.T("Save");
        // In read-only mode the button only closes the window, so it is labelled Close instead of
        // Cancel.
        CloseButton.Content = _readOnly ? UiText.T("Close") : UiText.T("Cancel");
        UpdateFooterForSelectedTab();
    }

    /// <summary>
    /// Pushes the quote header into the form controls; SyncQuoteFromForm with includeHeader true is
    /// the reverse direction.
    /// </summary>
    private void BindHeader()
    {
        CustomerBox.ItemsSource = _customerList;
        CustomerBox.SelectedValuePath = nameof(Customer.Id);
        CustomerBox.SelectedValue = _quote.CustomerId;
        // If the stored customer id matches no entry, for example 0 on a new quote, the first
        // customer is preselected instead of leaving the box empty.
        if (CustomerBox.SelectedIndex < 0 && _customerList.Count > 0)
            CustomerBox.SelectedIndex = 0;
        // Converted, InBilling and FullyBilled are left out, so the user cannot pick them by hand;
        // a quote already in one of these states finds no matching entry here, and SelectedStatus
        // then falls back to the quote's own status.
        StatusBox.ItemsSource = Enum.GetValues<QuoteStatus>()
            .Where(
                status => status is not (
                    QuoteStatus.Converted or
                    QuoteStatus.InBilling or
                    QuoteStatus.FullyBilled))
            .Select(x => new QuoteStatusOption(x, UiText.QuoteStatusLabel(x)))
            .ToArray();
        StatusBox.SelectedValue = _quote.Status;
        NumberBox.Text = _quote.QuoteNo;
        QuoteDatePicker.SelectedDate = _quote.QuoteDate.ToDateTime(TimeOnly.MinValue);
        ValidUntilPicker.SelectedDate = _quote.ValidUntil.ToDateTime(TimeOnly.MinValue);
        DocumentTitleBox.Text = _quote.Title ?? string.Empty;
        NotesBox.Text = _quote.Notes ?? string.Empty;
    }

    /// <summary>
    /// Returns all customers sorted by name, plus the quote's own customer when the repository list
    /// lacks it. For example, selectedId 7 missing from GetAll is fetched with GetById(7) and
    /// added, so the box can still show it. Ids of 0 or less skip this lookup.
    /// </summary>
    private IReadOnlyList<Customer> LoadCustomers(int selectedId)
    {
        var list = _services.Customers.GetAll().ToList();
        if (selectedId > 0 && list.All(x => x.Id != selectedId))
        {
            var selected = _services.Customers.GetById(selectedId);
            if (selected is not null)
                list.Add(selected);
        }

        return list.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Uses the selected value as a customer id when it is an int, otherwise falls back to the
    /// selected item itself; yields null when nothing is selected.
    /// </summary>
    private Customer? SelectedCustomer()
        => CustomerBox.SelectedValue is int id
            ? _customerList.FirstOrDefault(x => x.Id == id)
            : CustomerBox.SelectedItem as Customer;

    private QuoteStatus SelectedStatus()
        => StatusBox.SelectedValue is QuoteStatus status
            ? status
            : _quote.Status;

    /// <summary>
    /// Copies form state into _quote. Lines are always copied and renumbered 1..n, so positions
    /// follow the grid order whatever Position each line held before. The customer is taken from
    /// the box only for a full sync or when the quote has none yet. Header fields such as number,
    /// dates, title and notes are written only when includeHeader is true, so the live preview
    /// leaves them untouched until a save, PDF or assistant call.
    /// </summary>
    private void SyncQuoteFromForm(bool includeHeader)
    {
        _quote.Lines = _lines.ToList();
        for (var i = 0; i < _quote.Lines.Count; i++)
            _quote.Lines[i].Position = i + 1;

        var customer = SelectedCustomer();
        // Setting the customer also copies its language onto the quote.
        if (customer is not null && (includeHeader || _quote.CustomerId == 0))
        {
            _quote.CustomerId = customer.Id;
            _quote.Customer = customer;
            _quote.Language = customer.Language;
        }

        _quote.Status = SelectedStatus();
        // The overall discount fields are reset to a zero percent discount on every sync, so no
        // earlier value in them reaches Recalculate or Save.
        _quote.OverallDiscountMode = DiscountType.Percent;
        _quote.OverallDiscountPercent = 0;
        _quote.OverallDiscountAmount = 0;
        _quote.OverallDiscountApplied = 0;
        if (!includeHeader)
            return;
        _quote.QuoteNo = NumberBox.Text.Trim();
        // Empty pickers fall back to today for the quote date and to today plus 30 days for the
        // validity date.
        _quote.QuoteDate = DateOnly.FromDateTime(QuoteDatePicker.SelectedDate ?? DateTime.Today);
        _quote.ValidUntil = DateOnly.FromDateTime(ValidUntilPicker.SelectedDate ?? DateTime.Today.AddDays(30));
        _quote.Title = EmptyToNull(DocumentTitleBox.Text);
        _quote.Notes = EmptyToNull(NotesBox.Text);
    }

    /// <summary>
    /// Recomputes totals for the current lines and writes the formatted summary and overview texts.
    /// It does nothing before the constructor finished or while a recalculation is already running.
    /// </summary>
    private void RecalculatePreview()
    {
        if (!_uiReady || _recalculating)
            return;
        _recalculating = true;
        try
        {
            // Header fields are not synced here, so typing in the header does not alter the quote
            // until it is saved.
            SyncQuoteFromForm(includeHeader: false);
            _services.QuoteService.Recalculate(_quote, _quote.VatApplied);
            RefreshLinesGridWhenSafe();
            var summary = DocumentSummaryPresentationService.CalculateForQuote(_quote);
            // The shown discount adds the line discounts and the document-discount amount; for
            // example 12.50 from lines plus 20.00 from a discount line shows 32.50.
            var overallDiscount = summary.LineDiscountTotal + _quote.DocumentDiscountApplied;
            SummarySubtotalText.Text = $"{_quote.Currency} {summary.SubtotalBeforeDiscount.ToString("N2", UiText.Culture)}";
            SummaryDiscountText.Text = $"{_quote.Currency} {overallDiscount.ToString("N2", UiText.Culture)}";
            SummaryVatText.Text = _quote.VatApplied
                ? $"{_quote.Currency} {_quote.VatAmount.ToString("N2", UiText.Culture)}"
                : UiText.T("VatNotApplied");
            SummaryTotalText.Text = $"{_quote.Currency} {_quote.TotalGross.ToString("N2", UiText.Culture)}";
            OverviewTotalText.Text = $"{_quote.Currency} {_quote.TotalGross.ToString("N2", UiText.Culture)}";
            UpdateDetailsOverview();
        }
        catch (Exception exception)
        {
            AppLog.Warning("Quote preview recalculation in WPF was skipped: " + exception.Message);
        }
        finally
        {
            _recalculating = false;
        }
    }

    /// <summary>
    /// Reads the validity date from the picker rather than from _quote, because the preview sync
    /// leaves the quote's header alone.
    /// </summary>
    private void UpdateDetailsOverview()
    {
        OverviewStatusText.Text = UiText.QuoteStatusLabel(SelectedStatus());
        var validUntil = DateOnly.FromDateTime(ValidUntilPicker.SelectedDate ?? DateTime.Today);
        OverviewValidUntilText.Text = validUntil.ToString("d", UiText.Culture);
    }

    private void HeaderValue_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_uiReady)
            return;
        UpdateDetailsOverview();
    }

    /// <summary>
    /// Adds a line for the product chosen in the quick box, with the quantity from the quantity
    /// box. Nothing is added when no product is found or the quantity is invalid; in both cases a
    /// warning appears and focus returns to the offending box.
    /// </summary>
    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly)
            return;
        var product = ProductQuickBox.SelectedItem as Product;
        // When nothing is selected but text was typed, the text is matched case-insensitively
        // against the SKU, the German name, or the "SKU · name" form.
        if (product is null && !string.IsNullOrWhiteSpace(ProductQuickBox.Text))
        {
            var typed = ProductQuickBox.Text.Trim();
            product = _products.FirstOrDefault(candidate =>
                string.Equals(candidate.Sku, typed, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(candidate.NameDe, typed, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(
                    candidate.Sku + " · " + candidate.NameDe,
                    typed,
                    StringComparison.CurrentCultureIgnoreCase));
        }
        if (product is null)
        {
            WindowHelpers.Warning(this, UiText.T("Product"), UiText.T("Validation"));
            ProductQuickBox.Focus();
            return;
        }
        decimal quantity;
        try
        {
            quantity = WindowHelpers.ParseDecimal(QuantityQuickBox.Text, UiText.T("Quantity"));
            // Accepts 0.01 to 999999 inclusive; for example "0" or "1000000" fail here and are
            // reported by the catch below together with parse errors.
            if (quantity < 0.01m || quantity > 999999)
                throw new InvalidOperationException(UiText.T("Quantity") + ": 0.01–999999");
        }
        catch (Exception exception)
        {
            WindowHelpers.Warning(this, exception.Message, UiText.T("Validation"));
            QuantityQuickBox.Focus();
            QuantityQuickBox.SelectAll();
            return;
        }
        // Line texts use the selected customer's language, or the quote's when no customer is
        // selected.
        var language = SelectedCustomer()?.Language ?? _quote.Language;
        var line = _services.QuoteService.CreateLineFromProduct(
            product, language, quantity, _quote.VatApplied);
        // Numbered as the last line; SyncQuoteFromForm renumbers all lines anyway.
        line.Position = _lines.Count + 1;
        _lines.Add(line);
        LinesGrid.SelectedItem = line;
        LinesGrid.ScrollIntoView(line);
        // The quantity resets to 1 so repeated Enter presses add one unit each.
        QuantityQuickBox.Text = "1";
        RecalculatePreview();
        ProductQuickBox.Focus();
    }

    /// <summary>
    /// Enter in the quick product box acts like the add button and is marked handled so it goes no
    /// further.
    /// </summary>
    private void QuickProduct_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _readOnly)
            return;
        AddProduct_Click(sender, e);
        e.Handled = true;
    }

    private void AddFreeLine_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly)
            return;
        // Free lines start as one piece with the default VAT rate for whether the quote applies
        // VAT; price and text are then edited in the grid.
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
        if (_readOnly)
            return;
        // Discount lines carry a fixed amount discount that starts at 0 and have no price or VAT;
        // LinesGrid_BeginningEdit keeps those fixed fields from being edited.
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

    private void EditDescription_Click(object sender, RoutedEventArgs e) => EditSelectedDescription();

    /// <summary>
    /// Opens the rich text editor for the selected line's description. Pending grid edits are
    /// committed first; if the row cannot leave edit mode, the editor does not open.
    /// </summary>
    private void EditSelectedDescription()
    {
        if (_readOnly || LinesGrid.SelectedItem is not QuoteLine line)
            return;
        if (!CommitLineEdits())
            return;
        var language = SelectedCustomer()?.Language ?? _quote.Language;
        if (!RichTextEditorWindow.TryEdit(this, line.Description, language, out var description))
            return;
        line.Description = description;
        // The grid is refreshed by hand because the new description does not appear in the row on
        // its own.
        RefreshLinesGridWhenSafe();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e) => RemoveSelectedLine();

    /// <summary>
    /// Removes the selected line and renumbers the rest. The selection stays at the same index or
    /// moves to the new last line; for example, removing index 2 of 3 lines selects index 1.
    /// </summary>
    private void RemoveSelectedLine()
    {
        if (_readOnly || LinesGrid.SelectedItem is not QuoteLine line)
            return;
        var selectedIndex = _lines.IndexOf(line);
        _lines.Remove(line);
        for (var i = 0; i < _lines.Count; i++)
            _lines[i].Position = i + 1;
        if (_lines.Count > 0)
            LinesGrid.SelectedIndex = Math.Min(selectedIndex, _lines.Count - 1);
        RecalculatePreview();
        UpdateLineActions();
    }

    private void LinesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateLineActions();
    }

    /// <summary>
    /// The null checks let this run from events raised before the controls exist, while the window
    /// is still being built.
    /// </summary>
    private void UpdateLineActions()
    {
        var selected = LinesGrid?.SelectedItem is QuoteLine;
        if (RemoveLineButton is not null)
            RemoveLineButton.IsEnabled = !_readOnly && selected;
        if (EditDescriptionButton is not null)
            EditDescriptionButton.IsEnabled = !_readOnly && selected;
    }

    /// <summary>
    /// Blocks all cell edits in read-only mode. On document-discount lines it also blocks item
    /// number, quantity, unit, unit price and VAT, matched by the column's sort member path, so
    /// only text and discount fields stay editable.
    /// </summary>
    private void LinesGrid_BeginningEdit(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
    {
        if (_readOnly)
        {
            e.Cancel = true;
            return;
        }

        if (e.Row.Item is not QuoteLine line || line.LineType != DocumentLineType.DocumentDiscount)
            return;
        var path = e.Column.SortMemberPath;
        if (path is "ItemNo" or "Quantity" or "Unit" or "UnitPrice" or "VatRate")
            e.Cancel = true;
    }

    /// <summary>
    /// Deferred through the dispatcher because the edited value has not yet reached the line object
    /// when this event fires; Background priority runs the recalculation after the commit.
    /// </summary>
    private void LinesGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RecalculatePreview), DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs at ContextIdle, later than the cell-level recalculation, so the row commit has finished
    /// first.
    /// </summary>
    private void LinesGrid_RowEditEnding(object sender, System.Windows.Controls.DataGridRowEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RecalculatePreview), DispatcherPriority.ContextIdle);
    }

    private void LineOption_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RecalculatePreview), DispatcherPriority.Background);
    }

    /// <summary>
    /// A double click on the Description column opens the rich text editor. On any other editable
    /// column it starts an edit, unless the grid already has an edit or add in progress.
    /// </summary>
    private void LinesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_readOnly || LinesGrid.SelectedItem is not QuoteLine)
            return;
        if (LinesGrid.CurrentColumn?.SortMemberPath == "Description")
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
    /// Lets the assistant draft the quote. It first makes sure the model files are installed
    /// (offering setup) and that the assistant is ready; both checks are skipped when the test stub
    /// is active. The result replaces all existing lines only after the user confirms.
    /// </summary>
    private async void AiDraft_Click(object sender, RoutedEventArgs e)
    {
        if (_readOnly)
            return;
        if (!AssistantModelFiles.AreInstalled && !UiTestRuntime.UseAssistantStub)
        {
            if (!WindowHelpers.Confirm(this, UiText.T("QuoteAiModelsMissingSetupQuestion"), UiText.T("QuoteAiTitle")))
                return;
            new AssistantSetupWindow(_services) { Owner = this }.ShowDialog();
            // The user may close setup without installing, so the check runs again before going
            // on.
            if (!AssistantModelFiles.AreInstalled)
                return;
        }

        if (!UiTestRuntime.UseAssistantStub
            && !await AssistantFeatureGuard.EnsureReadyAsync(
                this, UiText.T("QuoteAiTitle")))
            return;

        // A full sync gives the assistant window the current header and lines.
        SyncQuoteFromForm(includeHeader: true);
        var assistant = new QuoteAiDraftWindow(_services, _quote) { Owner = this };
        if (assistant.ShowDialog() != true || assistant.DraftResult is not { } result)
            return;
        if (_lines.Count > 0 && !WindowHelpers.Confirm(
                this,
                UiText.T("QuoteAiReplaceExistingLinesConfirm"),
                UiText.T("QuoteAiTitle")))
            return;

        // Only customer, validity date, notes and lines come from the draft; number, date and
        // title stay as they were.
        SelectCustomer(result.CustomerId);
        ValidUntilPicker.SelectedDate = result.ValidUntil.ToDateTime(TimeOnly.MinValue);
        NotesBox.Text = result.Notes ?? string.Empty;
        _lines.Clear();
        foreach (var line in result.Lines)
            _lines.Add(line);
        // A second full sync pushes the values just set into the form controls back into the quote
        // before recalculating.
        SyncQuoteFromForm(includeHeader: true);
        RecalculatePreview();
        LinesGrid.SelectedIndex = _lines.Count > 0 ? 0 : -1;
    }

    private void SelectCustomer(int customerId)
    {
        CustomerBox.SelectedValue = customerId;
    }

    /// <summary>
    /// Reports whether the grid's view is adding or editing an item; a view that does not support
    /// edit transactions counts as not editing.
    /// </summary>
    private bool HasActiveLineEditTransaction()
    {
        if (LinesGrid.Items is not System.ComponentModel.IEditableCollectionView items)
            return false;
        return items.IsAddingNew || items.IsEditingItem;
    }

    /// <summary>
    /// Commits the current cell and then the row; returns false if the row is still in edit, for
    /// example because a cell holds input that cannot be committed.
    /// </summary>
    private bool CommitLineEdits()
    {
        LinesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, exitEditingMode: true);
        LinesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, exitEditingMode: true);
        return !HasActiveLineEditTransaction();
    }

    /// <summary>
    /// Items.Refresh throws while the view is in an AddNew or EditItem transaction, so the refresh
    /// is skipped then and happens on a later recalculation.
    /// </summary>
    private void RefreshLinesGridWhenSafe()
    {
        if (HasActiveLineEditTransaction())
            return;
        LinesGrid.Items.Refresh();
    }

    /// <summary>
    /// Commits grid edits, syncs the whole form, checks that customer, number and at least one line
    /// are present, and saves. Returns true when nothing more is needed before closing; read-only
    /// always returns true without saving. It also sets the pending billing flag when the quote
    /// just became Accepted.
    /// </summary>
    private bool TrySaveQuote()
    {
        if (_readOnly)
            return true;
        if (!CommitLineEdits())
        {
            WindowHelpers.Warning(this, UiText.T("InvalidNumberInLines"), UiText.T("Validation"));
            return false;
        }

        // Taken before the sync, because the sync overwrites _quote.Status with the form value.
        var wasAccepted = _persistedStatus == QuoteStatus.Accepted;
        SyncQuoteFromForm(includeHeader: true);
        // Stored as Accepted in this session, the quote is locked now: a further save goes on to
        // the pending billing question instead of saving it again.
        if (_acceptedBillingPromptPending && _quote.Status == QuoteStatus.Accepted)
            return true;

        if (_quote.CustomerId == 0 ||
            string.IsNullOrWhiteSpace(_quote.QuoteNo) ||
            _quote.Lines.Count == 0)
        {
            WindowHelpers.Warning(this, UiText.T("QuoteRequired"), UiText.T("Validation"));
            return false;
        }

        try
        {
            _services.QuoteService.Save(_quote);
            _persistedStatus = _quote.Status;
            // Pending when the saved status is Accepted and either it was already pending or the
            // quote was not Accepted before. For example, Draft saved as Accepted becomes pending,
            // while a quote already stored as Accepted with nothing pending stays not pending.
            _acceptedBillingPromptPending =
                _quote.Status == QuoteStatus.Accepted &&
                (_acceptedBillingPromptPending || !wasAccepted);
            if (_quote.Status != QuoteStatus.Accepted)
                _acceptedBillingPromptPending = false;
            return true;
        }
        catch (Exception exception)
        {
            WindowHelpers.Error(this, exception);
            return false;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SaveAndClose();
    }

    /// <summary>
    /// Closes the dialog only after a successful save and a settled billing question. Any failure
    /// leaves the window open with its state intact.
    /// </summary>
    private void SaveAndClose()
    {
        if (_readOnly)
        {
            DialogResult = false;
            return;
        }

        if (!TrySaveQuote())
            return;
        if (!TryHandleAcceptedQuoteBilling())
            return;
        DialogResult = true;
    }

    /// <summary>
    /// Asks how to bill a newly accepted quote and creates the invoice. Returns true, so the window
    /// may close, when nothing is pending, when the user cancels, or when the invoice was created.
    /// Returns false on zero totals, mixed VAT rates or errors; the pending flag then stays set, so
    /// the next save skips saving and asks again.
    /// </summary>
    private bool TryHandleAcceptedQuoteBilling()
    {
        if (!_acceptedBillingPromptPending)
            return true;

        var prompt = new QuoteAcceptedBillingWindow { Owner = this };
        if (prompt.ShowDialog() != true || prompt.Choice == QuoteAcceptedBillingChoice.Cancel)
        {
            // Cancelling clears the flag, so the quote stays Accepted and the window closes
            // without an invoice.
            _acceptedBillingPromptPending = false;
            return true;
        }

        try
        {
            if (_quote.TotalGross <= 0)
            {
                WindowHelpers.Warning(
                    this,
                    UiText.T("QuoteHasNoAmount"),
                    UiText.T("QuoteAcceptedBillingTitle"));
                return false;
            }

            Invoice invoice;
            if (prompt.Choice == QuoteAcceptedBillingChoice.StandardInvoice)
            {
                invoice = _services.QuoteService.ConvertToInvoice(_quote);
            }
            else
            {
                var rates = DocumentVatRatePolicy.GetEffectiveRates(_quote);
                // A down-payment invoice is refused when the quote has more than one effective VAT
                // rate. With exactly one rate the prompt names it; with none it uses the general
                // text.
                if (rates.Count > 1)
                {
                    WindowHelpers.Warning(
                        this,
                        UiText.T("ErrorAkontoMixedVatRates"),
                        UiText.T("QuoteAcceptedBillingTitle"));
                    return false;
                }

                var akontoPromptText = rates.Count == 1
                    ? string.Format(UiText.Culture, UiText.T("AkontoPromptSingleVatRate"), rates[0])
                    : UiText.T("AkontoPrompt");
                // Asks for the down-payment share in percent, prefilled with 30; dialog.IsPercent
                // tells the service how to read the entered value.
                var dialog = new AmountPromptWindow(
                    UiText.T("CreateAkontoInvoice"),
                    akontoPromptText,
                    isPercent: true,
                    defaultValue: "30")
                {
                    Owner = this
                };
                if (dialog.ShowDialog() != true)
                {
                    _acceptedBillingPromptPending = false;
                    return true;
                }

                invoice = _services.QuoteService.CreateAkontoInvoice(
                    _quote,
                    dialog.Value,
                    dialog.IsPercent);
            }

            // Exposed so the caller can act on the invoice once the dialog closes.
            CreatedInvoice = invoice;
            // Takes over whatever status the quote carries after the invoice service call.
            _persistedStatus = _quote.Status;
            _acceptedBillingPromptPending = false;
            return true;
        }
        catch (Exception exception)
        {
            WindowHelpers.Error(
                this,
                exception,
                UiText.T("QuoteAcceptedBillingTitle"));
            return false;
        }
    }

    /// <summary>
    /// Exports the quote as a PDF and opens it. The file is chosen first, so cancelling the file
    /// dialog neither saves nor marks anything. An editable quote is saved before the export, and a
    /// failed save stops the export.
    /// </summary>
    private void Pdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = WindowHelpers.ChooseSaveFile(this, UiText.T("FileFilterPdf"), Safe(UiText.T("Quote")) + "_" + Safe(_quote.QuoteNo) + ".pdf", UiText.T("QuotePdfSaveTitle"));
            if (path is null) return;
            if (!_readOnly && !TrySaveQuote()) return;
            // The quote was just saved, or cannot be changed, so the unsaved-changes guard is told
            // the form is clean.
            _unsavedChanges.MarkClean();
            if (_readOnly)
                SyncQuoteFromForm(includeHeader: false);
            _services.QuotePdf.Generate(_services.Company.Get(), _quote, path);
            WindowHelpers.OpenFile(path);
        }
        catch (Exception exception) { WindowHelpers.Error(this, exception, UiText.T("QuotePdfTitle")); }
    }

    /// <summary>
    /// Loads invoices created from this quote, leaving out cancelled ones, sorted by date and
    /// number. It fills the invoice grid and the count, open and total sums. A quote without a
    /// stored id (0 or less) gets an empty list.
    /// </summary>
    private void LoadLinkedInvoices()
    {
        _linkedInvoices = _quote.Id <= 0
            ? []
            : _services.Invoices.GetBySourceQuote(_quote.Id)
                .Where(x => x.Status != InvoiceStatus.Cancelled)
                .OrderBy(x => x.InvoiceDate)
                .ThenBy(x => x.InvoiceNo, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        InvoicesGrid.ItemsSource = _linkedInvoices.Select(x => new QuoteInvoiceRow(
            x.Id,
            x.InvoiceNo,
            x.InvoiceDate.ToString("d", UiText.Culture),
            UiText.InvoiceTypeLabel(x.InvoiceType),
            UiText.Status(x.Status),
            x.TotalGross,
            x.PaidAmount,
            x.OpenAmount,
            x.Currency)).ToArray();
        InvoicesGrid.SelectedIndex = _linkedInvoices.Count > 0 ? 0 : -1;
        InvoiceCountText.Text = _linkedInvoices.Count.ToString(UiText.Culture);
        // Both sums add the invoices' amounts and label them with the quote's currency.
        InvoiceOpenText.Text = _quote.Currency + " " +
            _linkedInvoices.Sum(x => x.OpenAmount).ToString("N2", UiText.Culture);
        InvoiceTotalText.Text = _quote.Currency + " " +
            _linkedInvoices.Sum(x => x.TotalGross).ToString("N2", UiText.Culture);
        UpdateInvoiceActions();
    }

    private void InvoicesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateInvoiceActions();
    }

    /// <summary>
    /// SelectionChanged bubbles up from combo boxes and grids inside the tabs, so only events
    /// raised by the tab control itself are handled.
    /// </summary>
    private void EditorTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, EditorTabs))
            return;
        UpdateFooterForSelectedTab();
        UpdateInvoiceActions();
    }

    /// <summary>
    /// The footer shows the read-only reason on the invoices tab of a read-only quote, and
    /// otherwise the header of the selected tab.
    /// </summary>
    private void UpdateFooterForSelectedTab()
    {
        if (FooterHintText is null || EditorTabs is null)
            return;

        var invoicesTabSelected = ReferenceEquals(EditorTabs.SelectedItem, InvoicesTab);
        FooterHintText.Text = invoicesTabSelected && _readOnly
            ? _readOnlyReason ?? UiText.T("QuoteReadOnlyReason")
            : EditorTabs.SelectedItem is System.Windows.Controls.TabItem tab
                ? tab.Header?.ToString() ?? UiText.T("QuoteDetails")
                : UiText.T("QuoteDetails");
    }

    /// <summary>
    /// The open button is shown only on the invoices tab when linked invoices exist, and enabled
    /// only while a row is selected.
    /// </summary>
    private void UpdateInvoiceActions()
    {
        if (OpenInvoiceButton is null || EditorTabs is null || InvoicesGrid is null)
            return;
        var visible = ReferenceEquals(EditorTabs.SelectedItem, InvoicesTab) &&
            _linkedInvoices.Count > 0;
        OpenInvoiceButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        OpenInvoiceButton.IsEnabled = visible && InvoicesGrid.SelectedItem is QuoteInvoiceRow;
    }

    private void OpenInvoice_Click(object sender, RoutedEventArgs e) => OpenSelectedInvoice();

    private void InvoicesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => OpenSelectedInvoice();

    private void InvoicesGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OpenSelectedInvoice();
        e.Handled = true;
    }

    /// <summary>
    /// Reloads the invoice by id instead of using the grid row, and opens it read-only when the
    /// application is read-only or InvoiceFinancialReadOnlyReason finds a reason. The list is
    /// reloaded after the editor closes, since amounts or status may have changed.
    /// </summary>
    private void OpenSelectedInvoice()
    {
        if (InvoicesGrid.SelectedItem is not QuoteInvoiceRow row) return;
        var invoice = _services.Invoices.GetById(row.Id);
        if (invoice is null) return;
        var financialReason = InvoiceFinancialReadOnlyReason(invoice);
        var invoiceReadOnly = _services.IsReadOnly || financialReason is not null;
        // The application-wide read-only text takes precedence over the invoice's own financial
        // reason.
        var reason = _services.IsReadOnly
            ? UiText.T("ReadOnlyMode")
            : financialReason;
        new InvoiceEditorWindow(_services, invoice, invoiceReadOnly, reason) { Owner = this }.ShowDialog();
        LoadLinkedInvoices();
    }

    /// <summary>
    /// Returns the first reason that locks the invoice's financial data, or null when it may be
    /// edited. Checks run in order: closed financial year, cancelled, active payments, sent or paid
    /// status, completed dunning documents. For example, a cancelled invoice in a closed year
    /// reports the closed year.
    /// </summary>
    private string? InvoiceFinancialReadOnlyReason(Invoice invoice)
    {
        if (_services.Financial.IsYearClosed(invoice.InvoiceDate.Year))
            return AppText.Format(
                "ErrorFinancialYearClosed",
                invoice.InvoiceDate.Year);
        if (invoice.Status == InvoiceStatus.Cancelled)
            return UiText.T("InvoiceCancelledReadOnly");
        if (InvoicePaymentRules.HasActivePayments(invoice))
            return UiText.T("InvoiceFinancialLockedPaid");
        if (invoice.Status is InvoiceStatus.Sent
            or InvoiceStatus.Paid
            or InvoiceStatus.PartiallyPaid)
            return UiText.T("InvoiceFinancialLockedSent");
        if (_services.DunningRepository.GetCompletedDocuments(invoice.Id).Count > 0)
            return UiText.T("InvoiceFinancialLockedDunning");
        return null;
    }

    /// <summary>
    /// Disables every input and hides Save; the guarded actions still check _readOnly themselves.
    /// </summary>
    private void ApplyReadOnlyMode()
    {
        CustomerBox.IsEnabled = false;
        StatusBox.IsEnabled = false;
        NumberBox.IsReadOnly = true;
        QuoteDatePicker.IsEnabled = false;
        ValidUntilPicker.IsEnabled = false;
        DocumentTitleBox.IsReadOnly = true;
        NotesBox.IsReadOnly = true;
        LinesGrid.IsReadOnly = true;
        ProductQuickBox.IsEnabled = false;
        QuantityQuickBox.IsEnabled = false;
        AddProductButton.IsEnabled = false;
        AddFreeLineButton.IsEnabled = false;
        AddDiscountLineButton.IsEnabled = false;
        EditDescriptionButton.IsEnabled = false;
        RemoveLineButton.IsEnabled = false;
        AiDraftButton.IsEnabled = false;
        SaveButton.Visibility = Visibility.Collapsed;
        CloseButton.Content = UiText.T("Close");
        UpdateFooterForSelectedTab();
        UpdateInvoiceActions();
    }

    /// <summary>
    /// Below 1080 units of width the hint texts are hidden, the add-line hint is trimmed and the
    /// overview columns get smaller minimum widths.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (LinesGridHintText is null || AiDraftHintText is null)
            return;
        var compact = ActualWidth < 1080;
        LinesGridHintText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        AiDraftHintText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        AddLineHintText.TextTrimming = compact
            ? TextTrimming.CharacterEllipsis
            : TextTrimming.None;
        DetailsOverviewColumn.MinWidth = compact ? 210 : 230;
        PositionsOverviewColumn.MinWidth = compact ? 205 : 220;
        InvoicesOverviewColumn.MinWidth = compact ? 210 : 230;
    }

    /// <summary>
    /// Handled in the preview phase so F1 and Ctrl+Enter work before focused child controls, such
    /// as the grid, act on the key.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            new HelpWindow { Owner = this }.ShowDialog();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (_readOnly)
                Close();
            else
                SaveAndClose();
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Replaces each character not allowed in file names with an underscore; for example "A/17"
    /// becomes "A_17". Null counts as empty.
    /// </summary>
    private static string Safe(string value)
    {
        return new string((value ?? string.Empty)
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)
            .ToArray());
    }

    /// <summary>
    /// Blank or whitespace-only input is stored as null, other input is trimmed.
    /// </summary>
    private static string? EmptyToNull(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// ToString returns the localized text so combo boxes and grid cells can show the label without
    /// a template.
    /// </summary>
    public sealed record QuoteLineTypeOption(DocumentLineType Value, string Text)
    {
        public override string ToString() => Text;
    }

    public sealed record QuoteDiscountOption(DiscountType Value, string Text)
    {
        public override string ToString() => Text;
    }

    private sealed record QuoteStatusOption(QuoteStatus Value, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Grid row for a linked invoice; date, type and status are already formatted strings, while
    /// the amounts stay decimal.
    /// </summary>
    private sealed record QuoteInvoiceRow(
        int Id,
        string InvoiceNo,
        string Date,
        string Type,
        string Status,
        decimal Total,
        decimal Paid,
        decimal Open,
        string Currency);
}
