/*
 * Runs the invoice editor dialog. It loads customers and products, binds the header controls and a
 * line grid, and mirrors the invoice's totals in several summary panels. It also handles payments,
 * the source-quote tab, number correction, PDF export and saving. The grid edits _lines, a working
 * copy of the invoice's lines; SyncInvoiceFromForm writes that copy and the form values back into
 * the same _invoice object, which RecalculatePreview then recalculates and displays. The
 * constructor sets _uiReady only after all binding is done, so change events raised during setup
 * do not recalculate a half-filled form. _financialReadOnly can switch on during the session once
 * ReloadInvoiceFromRepository finds a stored paid amount, and ApplyReadOnlyMode then disables the
 * controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Services;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class InvoiceEditorWindow : Window
{
    private readonly AppServices _services;
    private readonly Invoice _invoice;
    /// <summary>
    /// Not readonly because ReloadInvoiceFromRepository can set it to true once a stored payment
    /// exists; it never switches back to false.
    /// </summary>
    private bool _financialReadOnly;
    /// <summary>
    /// Receives a callback that reads _financialReadOnly each time it is called, so it sees a lock
    /// applied after construction.
    /// </summary>
    private readonly UnsavedChangesGuard _unsavedChanges;
    /// <summary>
    /// Fixed at construction and always implies _financialReadOnly; blocks payments and makes Save
    /// and Ctrl+Enter only close the window.
    /// </summary>
    private readonly bool _fullReadOnly;
    private string? _readOnlyReason;
    /// <summary>
    /// The grid's item source, built as a separate collection from invoice.Lines; grid edits reach
    /// the invoice only when SyncInvoiceFromForm replaces invoice.Lines with a copy of it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<InvoiceLine> _lines;
    private readonly IReadOnlyList<Customer> _customerList;
    private readonly IReadOnlyList<Product> _products;
    private Quote? _sourceQuote;
    /// <summary>
    /// False during construction, so the SelectionChanged and TextChanged handlers raised while
    /// controls are filled do not run a recalculation.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// Reentrancy guard: a recalculation refreshes the grid and writes control text, and an event
    /// raised by that could start another recalculation.
    /// </summary>
    private bool _recalculating;

    public Invoice Invoice => _invoice;

    public IReadOnlyList<LineTypeOption> LineTypeOptions { get; }
    public IReadOnlyList<DiscountOption> DiscountOptions { get; }

    public InvoiceEditorWindow(AppServices services, Invoice invoice, bool financialReadOnly = false, string? readOnlyReason = null, bool fullReadOnly = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(invoice);
        // Null line and payment lists become empty lists, so copying into _lines and summing
        // payments need no null checks.
        invoice.Lines ??= [];
        invoice.Payments ??= [];
        InitializeComponent();
        // The guard is attached before the fields are assigned; this is safe because the lambda
        // reads _financialReadOnly only when it is invoked.
        _unsavedChanges = UnsavedChangesGuard.Attach(this, () => _financialReadOnly);
        _services = services;
        _invoice = invoice;
        // A read-only service or a cancelled invoice always forces full read-only, whatever the
        // caller passed in.
        _fullReadOnly = fullReadOnly || services.IsReadOnly || invoice.Status == InvoiceStatus.Cancelled;
        // Full read-only implies financial read-only, but not the other way round; a financially
        // locked invoice keeps its notes editable.
        _financialReadOnly = financialReadOnly || _fullReadOnly;
        _readOnlyReason = readOnlyReason;
        _lines = new System.Collections.ObjectModel.ObservableCollection<InvoiceLine>(invoice.Lines);
        // Must run after _services is assigned on the line above, because LoadCustomers reads it.
        _customerList = LoadCustomers(invoice.CustomerId);
        // Products are sorted by German name and then by SKU, both case-insensitive in the current
        // culture, for the quick-add box.
        _products = services.Products.GetAll().OrderBy(product => product.NameDe, StringComparer.CurrentCultureIgnoreCase).ThenBy(product => product.Sku, StringComparer.CurrentCultureIgnoreCase).ToArray();
        LineTypeOptions =
        [
            new LineTypeOption(DocumentLineType.Standard, UiText.T("LineTypeStandard")),
            new LineTypeOption(DocumentLineType.DocumentDiscount, UiText.T("LineTypeDocumentDiscount"))
        ];
        DiscountOptions =
        [
            new DiscountOption(DiscountType.Percent, UiText.T("DiscountTypePercent")),
            new DiscountOption(DiscountType.Amount, UiText.T("DiscountTypeAmount"))
        ];
        ApplyLocalizedText();

        BindHeader();
        LinesGrid.ItemsSource = _lines;
        LinesGrid.IsReadOnly = _financialReadOnly;
        ProductQuickBox.ItemsSource = _products;
        // Preselects the first product when the list has one, so Enter in the quick box can add a
        // line at once.
        ProductQuickBox.SelectedIndex = ProductQuickBox.Items.Count > 0 ? 0 : -1;
        // The VAT column is shown only for invoices that apply VAT.
        VatRateColumn.Visibility = invoice.VatApplied ? Visibility.Visible : Visibility.Collapsed;
        LoadSourceQuote();
        RefreshPayments();
        // Set before the first RecalculatePreview, because that method returns at once while
        // _uiReady is false.
        _uiReady = true;
        RecalculatePreview();
        UpdateLineActions();
        // Runs last because it disables controls that BindHeader and UpdateLineActions may have
        // enabled; it never enables anything itself.
        ApplyReadOnlyMode();
        Loaded += (_, _) => CustomerBox.Focus();
    }

    /// <summary>
    /// Also called from ReloadInvoiceFromRepository after a paid lock, so the title suffix and the
    /// read-only reason appear without reopening the window.
    /// </summary>
    private void ApplyLocalizedText()
    {
        // Id 0 marks an unsaved invoice, which gets the create title instead of the title with the
        // invoice number.
        Title = _invoice.Id == 0
            ? UiText.T("InvoiceCreate")
            : string.Format(UiText.Culture, UiText.T("InvoiceEditTitle"), _invoice.InvoiceNo);
        if (_financialReadOnly)
        {
            Title += " - " + UiText.T("ReadOnlyMode");
        }
        TitleText.Text = Title;
        // When locked, the caller's reason wins and the generic text is only a fallback; editable
        // invoices show an empty hint.
        var readOnlyText = _financialReadOnly ? (_readOnlyReason ?? UiText.T("InvoiceReadOnlyReason")) : string.Empty;
        ReadonlyText.Text = readOnlyText;
        FooterHintText.Text = readOnlyText;
        HeaderPdfButton.Content = UiText.T("PdfCreate");
        FooterPdfButton.Content = UiText.T("PdfCreate");
        SaveButton.Content = UiText.T("Save");
        // A fully read-only window has nothing to discard, so the button reads Close instead of
        // Cancel.
        CloseButton.Content = _fullReadOnly ? UiText.T("Close") : UiText.T("Cancel");

        DetailsTab.Header = UiText.T("InvoiceDetails");
        PositionsTab.Header = UiText.T("LineItems");
        PaymentsTab.Header = UiText.T("Payments");
        SourceQuoteTab.Header = UiText.T("SourceQuoteTab");
        DetailsHeadline.Text = UiText.T("InvoiceDetails");
        CustomerLabel.Text = UiText.T("Customer");
        StatusLabel.Text = UiText.T("Status");
        NumberLabel.Text = UiText.T("InvoiceNo");
        ChangeNumberButton.Content = UiText.T("ChangeInvoiceNumber");
        ReferenceLabel.Text = UiText.T("Reference");
        InvoiceDateLabel.Text = UiText.T("Date");
        DueDateLabel.Text = UiText.T("DueDate");
        InvoiceTypeLabel.Text = UiText.T("InvoiceType");
        InstallmentLabel.Text = UiText.T("InstallmentNo");
        SourceQuoteLabel.Text = UiText.T("SourceQuote");
        NotesLabel.Text = UiText.T("Notes");
        OverviewHeadline.Text = UiText.T("InvoiceOverview");
        OverviewCustomerLabel.Text = UiText.T("Customer");
        OverviewLineCountLabel.Text = UiText.T("LineCount");
        OverviewSubtotalLabel.Text = UiText.T("SubtotalNet");
        OverviewVatLabel.Text = UiText.T("VatAmount");
        OverviewReminderFeeLabel.Text = UiText.T("ReminderFee");
        OverviewTotalLabel.Text = UiText.T("GrandTotal");
        OverviewPaidLabel.Text = UiText.T("PaidAmount");
        OverviewOpenLabel.Text = UiText.T("OpenAmount");
        OverviewStatusLabel.Text = UiText.T("Status");

        AddLineHeadline.Text = UiText.T("AddLineSection");
        ProductLabel.Text = UiText.T("Product");
        QuantityLabel.Text = UiText.T("Quantity");
        AddProductButton.Content = UiText.T("AddProductLine");
        LineAddHintText.Text = UiText.T("LineAddHint");
        AddFreeLineButton.Content = UiText.T("AddCustomLine");
        AddDiscountLineButton.Content = UiText.T("AddDocumentDiscountLine");
        EditDescriptionButton.Content = UiText.T("EditDescription");
        RemoveLineButton.Content = UiText.T("RemoveLine");
        AiDraftButtonText.Text = UiText.T("InvoiceAiPrepareShort");
        AiDraftHintText.Text = UiText.T("InvoiceAiButtonTip");
        AiDraftButton.ToolTip = UiText.T("InvoiceAiButtonTip");
        PositionsOverviewHeadline.Text = UiText.T("InvoiceOverview");
        SummaryLinesLabel.Text = UiText.T("LineCount");
        SummarySubtotalLabel.Text = UiText.T("SubtotalNet");
        SummaryVatLabel.Text = UiText.T("VatAmount");
        SummaryTotalLabel.Text = UiText.T("GrandTotal");
        SummaryPaidLabel.Text = UiText.T("PaidAmount");
        SummaryOpenLabel.Text = UiText.T("OpenAmount");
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

        PaymentsHeadline.Text = UiText.T("Payments");
        PaymentsOverviewHeadline.Text = UiText.T("InvoiceOverview");
        PaymentsInvoiceNoLabel.Text = UiText.T("InvoiceNo");
        PaymentsStatusLabel.Text = UiText.T("Status");
        PaymentsTotalLabel.Text = UiText.T("GrandTotal");
        PaymentsPaidLabel.Text = UiText.T("PaidAmount");
        PaymentsOpenLabel.Text = UiText.T("OpenAmount");
        AddPaymentButton.Content = UiText.T("PaymentAdd");
        EmptyAddPaymentButton.Content = UiText.T("PaymentAdd");
        CancelPaymentButton.Content = UiText.T("PaymentCancel");
        PaymentsEmptyTitleText.Text = UiText.T("PaymentsEmptyTitle");
        PaymentsEmptyHintText.Text = UiText.T("PaymentsEmptyHint");
        PaymentDateColumn.Header = UiText.T("PaymentDate");
        PaymentAmountColumn.Header = UiText.T("Amount");
        PaymentCurrencyColumn.Header = UiText.T("Currency");
        PaymentReferenceColumn.Header = UiText.T("Reference");
        PaymentSourceColumn.Header = UiText.T("PaymentSource");
        PaymentMethodColumn.Header = UiText.T("FinancialPaymentMethod");
        PaymentStateColumn.Header = UiText.T("PaymentState");
        PaymentCancelReasonColumn.Header = UiText.T("CancelReason");
        PaymentNotesColumn.Header = UiText.T("PaymentNotes");

        SourceQuoteHeadline.Text = UiText.T("SourceQuote");
        SourceQuoteOverviewHeadline.Text = UiText.T("InvoiceOverview");
        QuoteNoLabel.Text = UiText.T("QuoteNo");
        QuoteCustomerLabel.Text = UiText.T("Customer");
        QuoteStatusLabel.Text = UiText.T("Status");
        QuoteDateLabel.Text = UiText.T("QuoteDate");
        QuoteValidUntilLabel.Text = UiText.T("ValidUntil");
        QuoteTitleLabel.Text = UiText.T("Title");
        OpenQuoteButton.Content = UiText.T("OpenQuote");
        QuoteOverviewNoLabel.Text = UiText.T("QuoteNo");
        QuoteOverviewStatusLabel.Text = UiText.T("Status");
        QuoteOverviewCustomerLabel.Text = UiText.T("Customer");
        QuoteOverviewTotalLabel.Text = UiText.T("GrandTotal");
        QuoteNotesLabel.Text = UiText.T("Notes");
    }
    /// <summary>
    /// Fills the header controls from _invoice; this runs while _uiReady is still false, so their
    /// change events do not recalculate.
    /// </summary>
    private void BindHeader()
    {
        CustomerBox.ItemsSource = _customerList;
        CustomerBox.SelectedValuePath = "Id";
        CustomerBox.SelectedValue = _invoice.CustomerId;
        // When the stored customer id is not in the list, for example 0 on a new invoice, the
        // first customer is selected instead.
        if (CustomerBox.SelectedIndex < 0 && _customerList.Count > 0) CustomerBox.SelectedIndex = 0;
        // New invoices may only start as Draft, Open or Sent; saved invoices get the targets
        // InvoiceStatusPolicy allows from their current status.
        StatusBox.ItemsSource = AllowedEditorStatuses(_invoice)
            .Select(x => new StatusOption(x, UiText.Status(x)))
            .ToArray();
        StatusBox.SelectedValue = _invoice.Status;
        InvoiceTypeBox.ItemsSource = Enum.GetValues<InvoiceType>().Select(x => new TypeOption(x, UiText.InvoiceTypeLabel(x))).ToArray();
        InvoiceTypeBox.SelectedValue = _invoice.InvoiceType;
        NumberBox.Text = _invoice.InvoiceNo;
        ReferenceBox.Text = _invoice.PaymentReference;
        SourceQuoteBox.Text = string.IsNullOrWhiteSpace(_invoice.SourceQuoteNo) ? UiText.T("NoSourceQuote") : _invoice.SourceQuoteNo;
        InvoiceDatePicker.SelectedDate = _invoice.InvoiceDate.ToDateTime(TimeOnly.MinValue);
        DueDatePicker.SelectedDate = _invoice.DueDate.ToDateTime(TimeOnly.MinValue);
        InstallmentBox.Text = _invoice.InstallmentNo?.ToString(UiText.Culture) ?? string.Empty;
        // On a saved invoice that came from a quote or is not Standard, the type and installment
        // number are locked.
        if (_invoice.Id > 0 && (_invoice.SourceQuoteId.HasValue || _invoice.InvoiceType != InvoiceType.Standard))
        {
            InvoiceTypeBox.IsEnabled = false;
            InstallmentBox.IsEnabled = false;
        }
        DocumentTitleBox.Text = _invoice.Title ?? string.Empty;
        NotesBox.Text = _invoice.Notes ?? string.Empty;
        UpdateCustomerPreview();
        // Number correction needs a saved, editable invoice that the invoice service also accepts.
        ChangeNumberButton.IsEnabled = !_financialReadOnly && _invoice.Id > 0 && _services.InvoiceService.CanChangeInvoiceNumber(_invoice);
    }

    /// <summary>
    /// Adds the invoice's own customer by id when GetAll did not return it, so the combobox can
    /// still show it; the result is sorted by name, case-insensitive.
    /// </summary>
    private IReadOnlyList<Customer> LoadCustomers(int selectedId)
    {
        var customers = _services.Customers.GetAll().ToList();
        if (selectedId > 0 && customers.All(x => x.Id != selectedId))
        {
            var selected = _services.Customers.GetById(selectedId);
            if (selected is not null) customers.Add(selected);
        }

        return customers.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
    private Customer? SelectedCustomer()
        => CustomerBox.SelectedValue is int id ? _customerList.FirstOrDefault(x => x.Id == id) : CustomerBox.SelectedItem as Customer;
    /// <summary>
    /// Falls back to the invoice's stored status when nothing is selected.
    /// </summary>
    private InvoiceStatus SelectedStatus() => StatusBox.SelectedValue is InvoiceStatus value ? value : _invoice.Status;
    private InvoiceType SelectedInvoiceType() => InvoiceTypeBox.SelectedValue is InvoiceType value ? value : _invoice.InvoiceType;

    /// <summary>
    /// Writes the form into _invoice in place. With includeHeader false, as in preview
    /// recalculation, the customer is only taken over while the invoice has none, and the dates,
    /// title and notes are left alone.
    /// </summary>
    private void SyncInvoiceFromForm(bool includeHeader)
    {
        _invoice.Lines = _lines.ToList();
        // Renumbers positions 1..n, so gaps left by removals or reordering disappear; for example,
        // lines at positions 1, 3 and 4 become 1, 2 and 3.
        for (var i = 0; i < _invoice.Lines.Count; i++) _invoice.Lines[i].Position = i + 1;

        var customer = SelectedCustomer();
        if (customer is not null && (includeHeader || _invoice.CustomerId == 0))
        {
            _invoice.CustomerId = customer.Id;
            _invoice.Customer = customer;
            _invoice.Language = customer.Language;
        }

        _invoice.Status = SelectedStatus();
        // Also runs during previews, so choosing Sent stamps SentAt in memory before any save; ??=
        // keeps an earlier timestamp.
        if (_invoice.Status == InvoiceStatus.Sent) _invoice.SentAt ??= DateTime.Now;
        _invoice.InvoiceType = SelectedInvoiceType();
        // Can throw on invalid input; RecalculatePreview logs that case, while TrySaveInvoice and
        // AiDraft_Click show it to the user.
        _invoice.InstallmentNo = ParseInstallment();
        // The header-level discount is always reset; in this editor a document discount is entered
        // as a DocumentDiscount line instead.
        _invoice.OverallDiscountMode = DiscountType.Percent;
        _invoice.OverallDiscountPercent = 0m;
        _invoice.OverallDiscountAmount = 0m;
        _invoice.OverallDiscountApplied = 0m;

        if (includeHeader)
        {
            _invoice.InvoiceDate = DateOnly.FromDateTime(InvoiceDatePicker.SelectedDate ?? DateTime.Today);
            // An empty due date defaults to today plus 30 days.
            _invoice.DueDate = DateOnly.FromDateTime(DueDatePicker.SelectedDate ?? DateTime.Today.AddDays(30));
            _invoice.Title = EmptyToNull(DocumentTitleBox.Text);
            _invoice.Notes = EmptyToNull(NotesBox.Text);
        }
    }

    /// <summary>
    /// Blank or 0 gives null, and 1 to 999 is returned as is. For example, " 12 " gives 12, while
    /// "1000", "-1" or "abc" throw with the allowed range in the message.
    /// </summary>
    private int? ParseInstallment()
    {
        var text = InstallmentBox.Text.Trim();
        if (text.Length == 0) return null;
        if (!int.TryParse(text, out var value) || value is < 0 or > 999)
            throw new InvalidOperationException(UiText.T("InstallmentNo") + ": 0–999");
        return value > 0 ? value : null;
    }

    /// <summary>
    /// Syncs the form without the header, recalculates when editable, then updates the positions
    /// summary, the details overview and the payment summary. On an exception the labels keep their
    /// previous values.
    /// </summary>
    private void RecalculatePreview()
    {
        if (!_uiReady || _recalculating) return;
        _recalculating = true;
        try
        {
            SyncInvoiceFromForm(false);
            // Locked invoices are not recalculated, so they keep the stored totals that
            // ReloadInvoiceFromRepository copied in.
            if (!_financialReadOnly)
                _services.Calculator.Recalculate(_invoice, _invoice.VatApplied);
            // Skipped while a cell or row is still in edit, because refreshing the items would
            // disturb that edit.
            RefreshLinesGridWhenSafe();
            var preview = DocumentSummaryPresentationService.CalculateForInvoice(_invoice);
            SummaryLinesText.Text = _lines.Count.ToString(UiText.Culture);
            // The net subtotal comes from the presentation service's SubtotalBeforeDiscount, while
            // VAT, total, paid and open come straight from the invoice fields.
            SummarySubtotalText.Text = _invoice.Currency + " " + preview.SubtotalBeforeDiscount.ToString("N2", UiText.Culture);
            SummaryVatText.Text = _invoice.VatApplied ? _invoice.Currency + " " + _invoice.VatAmount.ToString("N2", UiText.Culture) : UiText.T("VatNotApplied");
            SummaryTotalText.Text = _invoice.Currency + " " + _invoice.TotalGross.ToString("N2", UiText.Culture);
            SummaryPaidText.Text = _invoice.Currency + " " + _invoice.PaidAmount.ToString("N2", UiText.Culture);
            SummaryOpenText.Text = _invoice.Currency + " " + _invoice.OpenAmount.ToString("N2", UiText.Culture);
            UpdateOverview();
            UpdatePaymentSummary();
        }
        catch (Exception ex)
        {
            AppLog.Warning($"Invoice preview recalculation in WPF skipped: {ex.Message}");
        }
        finally { _recalculating = false; }
    }
    /// <summary>
    /// Fills the details-tab overview; the status shown is the combobox selection, which can differ
    /// from the stored status until a sync.
    /// </summary>
    private void UpdateOverview()
    {
        var preview = DocumentSummaryPresentationService.CalculateForInvoice(_invoice);
        OverviewStatusText.Text = UiText.Status(SelectedStatus());
        DetailsOverviewLineCountText.Text = _lines.Count.ToString(UiText.Culture);
        DetailsOverviewSubtotalText.Text = _invoice.Currency + " " + preview.SubtotalBeforeDiscount.ToString("N2", UiText.Culture);
        DetailsOverviewVatText.Text = _invoice.VatApplied ? _invoice.Currency + " " + _invoice.VatAmount.ToString("N2", UiText.Culture) : UiText.T("VatNotApplied");
        DetailsOverviewReminderFeeText.Text = _invoice.Currency + " " + _invoice.ReminderFee.ToString("N2", UiText.Culture);
        OverviewTotalText.Text = _invoice.Currency + " " + _invoice.TotalGross.ToString("N2", UiText.Culture);
        OverviewPaidText.Text = _invoice.Currency + " " + _invoice.PaidAmount.ToString("N2", UiText.Culture);
        OverviewOpenText.Text = _invoice.Currency + " " + _invoice.OpenAmount.ToString("N2", UiText.Culture);
    }

    /// <summary>
    /// Builds up to five lines: number and name, contact, street, city and country, and language.
    /// Empty parts and empty lines are dropped; for example, empty postal code and city with
    /// country "CH" give just "CH".
    /// </summary>
    private void UpdateCustomerPreview()
    {
        var customer = SelectedCustomer();
        if (customer is null)
        {
            CustomerPreviewText.Text = string.Empty;
            return;
        }

        var address = string.Join(" ", new[] { customer.Street, customer.HouseNo }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var city = string.Join(" ", new[] { customer.PostalCode, customer.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
        CustomerPreviewText.Text = string.Join(Environment.NewLine, new[]
        {
            string.Join(" · ", new[] { customer.CustomerNo, customer.Name }.Where(x => !string.IsNullOrWhiteSpace(x))),
            customer.ContactPerson,
            address,
            string.Join(" · ", new[] { city, customer.CountryCode }.Where(x => !string.IsNullOrWhiteSpace(x))),
            UiText.LanguageName(customer.Language)
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// A customer change updates the address preview as well as the totals.
    /// </summary>
    private void HeaderValue_Changed(object sender, SelectionChangedEventArgs e) { if (_uiReady) { UpdateCustomerPreview(); RecalculatePreview(); } }
    private void HeaderText_Changed(object sender, TextChangedEventArgs e) { if (_uiReady) RecalculatePreview(); }

    /// <summary>
    /// Uses the selected product, or otherwise matches the typed text exactly against SKU or German
    /// name, case-insensitive. Quantities outside 0.01 to 999999 are rejected.
    /// </summary>
    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_financialReadOnly) return;
        var product = ProductQuickBox.SelectedItem as Product;
        if (product is null && !string.IsNullOrWhiteSpace(ProductQuickBox.Text))
        {
            var typed = ProductQuickBox.Text.Trim();
            product = _products.FirstOrDefault(p =>
                string.Equals(p.Sku, typed, StringComparison.CurrentCultureIgnoreCase)
                || string.Equals(p.NameDe, typed, StringComparison.CurrentCultureIgnoreCase));
        }

        if (product is null)
        {
            WindowHelpers.Warning(this, UiText.T("Product"), UiText.T("Validation"));
            return;
        }

        try
        {
            var quantity = WindowHelpers.ParseDecimal(QuantityQuickBox.Text, UiText.T("Quantity"));
            if (quantity < 0.01m || quantity > 999999m) throw new InvalidOperationException(UiText.T("Quantity") + ": 0.01–999999");
            // The line text is created in the selected customer's language, or in the invoice
            // language when no customer is selected.
            var line = _services.InvoiceService.CreateLineFromProduct(product, SelectedCustomer()?.Language ?? _invoice.Language, quantity, _invoice.VatApplied);
            line.Position = _lines.Count + 1;
            _lines.Add(line);
            LinesGrid.SelectedItem = line;
            LinesGrid.ScrollIntoView(line);
            // Resets the quantity and returns focus to the product box, ready for the next quick
            // entry.
            QuantityQuickBox.Text = "1";
            RecalculatePreview();
            ProductQuickBox.Focus();
        }
        catch (Exception ex) { WindowHelpers.Warning(this, ex.Message, UiText.T("Validation")); }
    }

    private void QuickProduct_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter adds the product; Handled stops the key from also reaching the combobox's default
        // handling.
        if (e.Key != Key.Enter || _financialReadOnly) return;
        AddProduct_Click(sender, e);
        e.Handled = true;
    }

    private void AddFreeLine_Click(object sender, RoutedEventArgs e)
    {
        if (_financialReadOnly) return;
        // A free line starts with quantity 1, the default unit, and a VAT rate the service chooses
        // for VAT or non-VAT invoices; its price is left for the user.
        var line = new InvoiceLine { Position = _lines.Count + 1, Text = UiText.T("NewLineText"), Quantity = 1m, Unit = UiText.T("DefaultUnitPiece"), VatRate = _services.InvoiceService.DefaultVatRateForNewLine(_invoice.VatApplied) };
        _lines.Add(line);
        LinesGrid.SelectedItem = line;
        RecalculatePreview();
    }

    private void AddDiscountLine_Click(object sender, RoutedEventArgs e)
    {
        if (_financialReadOnly) return;
        // A discount line uses amount mode with zero price and zero VAT; LinesGrid_BeginningEdit
        // keeps its item number, quantity, unit, price and VAT from being edited.
        var line = new InvoiceLine
        {
            Position = _lines.Count + 1,
            LineType = DocumentLineType.DocumentDiscount,
            ItemNo = "RABATT",
            Text = UiText.T("NewDocumentDiscountText"),
            Quantity = 1m,
            Unit = string.Empty,
            UnitPrice = 0m,
            DiscountMode = DiscountType.Amount,
            DiscountAmount = 0m,
            VatRate = 0m
        };
        _lines.Add(line);
        LinesGrid.SelectedItem = line;
        RecalculatePreview();
    }

    private void EditDescription_Click(object sender, RoutedEventArgs e) => EditSelectedDescription();

    /// <summary>
    /// Commits any open grid edit first and stops if that fails, so the rich-text editor never
    /// works on a row still being edited. Afterwards only the grid is refreshed, without a
    /// recalculation.
    /// </summary>
    private void EditSelectedDescription()
    {
        if (_financialReadOnly || LinesGrid.SelectedItem is not InvoiceLine line) return;
        if (!CommitLineEdits()) return;
        if (!RichTextEditorWindow.TryEdit(this, line.Description, SelectedCustomer()?.Language ?? _invoice.Language, out var text)) return;
        line.Description = text;
        RefreshLinesGridWhenSafe();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e) => RemoveSelectedLine();

    private void RemoveSelectedLine()
    {
        if (_financialReadOnly || LinesGrid.SelectedItem is not InvoiceLine line) return;
        // The index is taken before removal so the selection moves to the row that took its place.
        // For example, removing index 0 of three selects the old second row, and removing index 2
        // of three selects index 1, now the last row.
        var index = _lines.IndexOf(line);
        _lines.Remove(line);
        for (var i = 0; i < _lines.Count; i++) _lines[i].Position = i + 1;
        if (_lines.Count > 0) LinesGrid.SelectedIndex = Math.Min(index, _lines.Count - 1);
        RecalculatePreview();
        UpdateLineActions();
    }

    private void LinesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateLineActions();
    /// <summary>
    /// Returns early while the named controls are still null.
    /// </summary>
    private void UpdateLineActions()
    {
        var hasSelection = LinesGrid?.SelectedItem is InvoiceLine;
        if (EditDescriptionButton is null) return;
        EditDescriptionButton.IsEnabled = !_financialReadOnly && hasSelection;
        RemoveLineButton.IsEnabled = !_financialReadOnly && hasSelection;
    }

    /// <summary>
    /// On DocumentDiscount rows, columns whose SortMemberPath is item number, quantity, unit, unit
    /// price or VAT rate cannot be edited; every column is blocked when financially locked.
    /// </summary>
    private void LinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (_financialReadOnly) { e.Cancel = true; return; }
        if (e.Row.Item is not InvoiceLine line || line.LineType != DocumentLineType.DocumentDiscount) return;
        var path = e.Column.SortMemberPath;
        if (path is "ItemNo" or "Quantity" or "Unit" or "UnitPrice" or "VatRate") e.Cancel = true;
    }

    /// <summary>
    /// Deferred through the dispatcher so the recalculation runs after the grid has written the
    /// edited value to the bound line.
    /// </summary>
    private void LineOption_SelectionChanged(object sender, SelectionChangedEventArgs e) => Dispatcher.BeginInvoke(RecalculatePreview, System.Windows.Threading.DispatcherPriority.Background);
    private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) => Dispatcher.BeginInvoke(RecalculatePreview, System.Windows.Threading.DispatcherPriority.Background);
    /// <summary>
    /// Row end uses ContextIdle, a lower priority than Background, so the row commit finishes
    /// before recalculating.
    /// </summary>
    private void LinesGrid_RowEditEnding(object? sender, DataGridRowEditEndingEventArgs e) => Dispatcher.BeginInvoke(RecalculatePreview, System.Windows.Threading.DispatcherPriority.ContextIdle);

    /// <summary>
    /// A double-click on the description column opens the rich-text editor; on another editable
    /// column it starts an edit unless one is already active.
    /// </summary>
    private void LinesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_financialReadOnly || LinesGrid.SelectedItem is not InvoiceLine) return;

        if (LinesGrid.CurrentColumn?.SortMemberPath == nameof(InvoiceLine.Description))
        {
            EditSelectedDescription();
            e.Handled = true;
            return;
        }

        if (LinesGrid.CurrentColumn is { IsReadOnly: false } && !HasActiveLineEditTransaction())
        {
            LinesGrid.BeginEdit();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Offers the model setup when the models are missing and stops if they are still missing
    /// afterwards; test-stub mode skips both that check and the readiness check.
    /// </summary>
    private async void AiDraft_Click(object sender, RoutedEventArgs e)
    {
        if (_financialReadOnly) return;
        if (!AssistantModelFiles.AreInstalled
            && !UiTestRuntime.UseAssistantStub)
        {
            if (!WindowHelpers.Confirm(this, UiText.T("InvoiceAiModelsMissingSetupQuestion"), UiText.T("InvoiceAiTitle"))) return;
            var setup = new AssistantSetupWindow(_services, null) { Owner = this };
            setup.ShowDialog();
            if (!AssistantModelFiles.AreInstalled) return;
        }
        if (!UiTestRuntime.UseAssistantStub
            && !await AssistantFeatureGuard.EnsureReadyAsync(this, UiText.T("InvoiceAiTitle"))) return;
        // The full form, header included, is synced before the draft window opens, so the draft
        // starts from the current input; an invalid installment number stops here.
        try { SyncInvoiceFromForm(true); } catch (Exception ex) { WindowHelpers.Warning(this, ex.Message, UiText.T("Validation")); return; }
        var window = new InvoiceAiDraftWindow(_services, _invoice) { Owner = this };
        if (window.ShowDialog() != true || window.DraftResult is null) return;
        // Existing lines are replaced only after confirmation; cancelling keeps the form unchanged
        // even though a draft was produced.
        if (_lines.Count > 0 && !WindowHelpers.Confirm(this, UiText.T("InvoiceAiReplaceExistingLinesConfirm"), UiText.T("InvoiceAiTitle"))) return;
        var draft = window.DraftResult;
        // The draft overwrites the customer, due date, notes and all lines, and is then synced
        // with the header and recalculated.
        CustomerBox.SelectedValue = draft.CustomerId;
        DueDatePicker.SelectedDate = draft.DueDate.ToDateTime(TimeOnly.MinValue);
        NotesBox.Text = draft.Notes ?? string.Empty;
        _lines.Clear();
        foreach (var line in draft.Lines) _lines.Add(line);
        SyncInvoiceFromForm(true);
        RecalculatePreview();
        LinesGrid.SelectedIndex = _lines.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// For saved invoices the payment list is reloaded from the repository, and PaidAmount is
    /// rebuilt only from payments marked CountsForInvoice.
    /// </summary>
    private void RefreshPayments()
    {
        if (_invoice.Id > 0) _invoice.Payments = _services.Invoices.GetPayments(_invoice.Id).ToList();
        _invoice.PaidAmount = _invoice.Payments.Where(p => p.CountsForInvoice).Sum(p => p.Amount);
        var rows = _invoice.Payments.Select(p => new PaymentRow(
            p.Id,
            p.PaymentDate.ToString("d", UiText.Culture),
            p.Amount,
            p.Currency,
            p.Reference ?? string.Empty,
            UiText.PaymentSourceLabel(p.Source),
            FinancialUi.PaymentMethodLabel(p.PaymentMethod),
            p.IsCancelled ? UiText.T("PaymentCancelledState") : UiText.T("PaymentActiveState"),
            p.CancelReason ?? string.Empty,
            p.Notes ?? string.Empty,
            p.IsCancelled)).ToList();
        PaymentsGrid.ItemsSource = rows;
        // Exactly one of the grid and the empty-state panel is visible.
        PaymentsGrid.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PaymentsEmptyPanel.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePaymentButtons();
        UpdatePaymentSummary();
    }

    /// <summary>
    /// Copies the stored status and payment data over the in-memory invoice; unsaved invoices and
    /// ids no longer found are left unchanged.
    /// </summary>
    private void ReloadInvoiceFromRepository()
    {
        if (_invoice.Id == 0) return;
        var updated = _services.Invoices.GetById(_invoice.Id);
        if (updated is null) return;

        _invoice.Status = updated.Status;
        _invoice.PaidAt = updated.PaidAt;
        _invoice.PaidAmount = updated.PaidAmount;
        _invoice.Payments = updated.Payments;

        // A stored paid amount above zero locks an editable invoice, replacing any earlier
        // read-only reason with the paid-lock reason.
        var paidLock = !_financialReadOnly && updated.PaidAmount > 0m;
        if (paidLock)
        {
            _financialReadOnly = true;
            _readOnlyReason = UiText.T("InvoiceFinancialLockedPaid");
        }

        // When locked, the stored totals and lines replace the in-memory ones, discarding unsaved
        // line edits; the header fields and notes are kept.
        if (_financialReadOnly)
        {
            _invoice.ReminderFee = updated.ReminderFee;
            _invoice.OverallDiscountMode = updated.OverallDiscountMode;
            _invoice.OverallDiscountPercent = updated.OverallDiscountPercent;
            _invoice.OverallDiscountAmount = updated.OverallDiscountAmount;
            _invoice.OverallDiscountApplied = updated.OverallDiscountApplied;
            _invoice.SubtotalNet = updated.SubtotalNet;
            _invoice.VatAmount = updated.VatAmount;
            _invoice.TotalGross = updated.TotalGross;
            _lines.Clear();
            foreach (var line in updated.Lines)
                _lines.Add(line);
            _invoice.Lines = _lines.ToList();
        }

        StatusBox.SelectedValue = _invoice.Status;
        // Text and controls are refreshed only when the lock was applied in this call.
        if (paidLock)
        {
            ApplyLocalizedText();
            ApplyReadOnlyMode();
        }
    }

    /// <summary>
    /// Checks, in order: full read-only, unsaved invoice, then status and open amount after a
    /// reload, so the decision uses stored data rather than the form.
    /// </summary>
    private void AddPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_fullReadOnly)
        {
            WindowHelpers.Info(this, _readOnlyReason ?? UiText.T("ReadOnlyActionDenied"), UiText.T("Payments"));
            return;
        }

        if (_invoice.Id == 0)
        {
            WindowHelpers.Info(this, UiText.T("InvoiceSaveBeforePayments"), UiText.T("Payments"));
            return;
        }

        ReloadInvoiceFromRepository();
        if (_invoice.Status == InvoiceStatus.Cancelled)
        {
            WindowHelpers.Info(this, UiText.T("InvoiceCannotRecordCancelled"), UiText.T("Payments"));
            return;
        }

        if (_invoice.Status == InvoiceStatus.Draft)
        {
            WindowHelpers.Info(this, UiText.T("InvoiceCannotRecordDraft"), UiText.T("Payments"));
            return;
        }

        if (_invoice.OpenAmount <= 0m)
        {
            WindowHelpers.Info(this, UiText.T("NoOpenAmount"), UiText.T("Payments"));
            return;
        }

        // After the dialog confirms, the invoice is reloaded, which may apply the paid lock, and
        // the payment list and totals are rebuilt.
        var window = new PaymentEditWindow(_services, _invoice) { Owner = this };
        if (window.ShowDialog() == true)
        {
            ReloadInvoiceFromRepository();
            RefreshPayments();
            RecalculatePreview();
        }
    }

    /// <summary>
    /// Cancels the selected payment after the reason dialog; the service call, reload and refresh
    /// all sit in one try so any failure is shown as an error.
    /// </summary>
    private void CancelPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_fullReadOnly)
        {
            WindowHelpers.Info(this, _readOnlyReason ?? UiText.T("ReadOnlyActionDenied"), UiText.T("Payments"));
            return;
        }

        if (_invoice.Status == InvoiceStatus.Cancelled)
        {
            WindowHelpers.Info(this, UiText.T("InvoiceCancelledReadOnly"), UiText.T("Payments"));
            return;
        }
        if (PaymentsGrid.SelectedItem is not PaymentRow row) return;
        // The row is matched to a payment by Id; when none matches, the handler returns without a
        // message.
        var payment = _invoice.Payments.FirstOrDefault(p => p.Id == row.Id);
        if (payment is null)
        {
            return;
        }

        if (payment.IsCancelled)
        {
            WindowHelpers.Info(this, UiText.T("PaymentAlreadyCancelled"), UiText.T("Payments"));
            return;
        }
        var cancelDialog = new PaymentCancelWindow(payment) { Owner = this };
        if (cancelDialog.ShowDialog() != true) return;
        try
        {
            _services.Invoices.CancelPayment(payment.Id, cancelDialog.Reason);
            ReloadInvoiceFromRepository();
            RefreshPayments();
            RecalculatePreview();
            WindowHelpers.Info(this, UiText.T("PaymentCancelled"), UiText.T("Payments"));
        }
        catch (Exception ex) { WindowHelpers.Error(this, ex, UiText.T("Payments")); }
    }

    private void PaymentsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_uiReady)
            UpdatePaymentButtons();
    }

    /// <summary>
    /// Recording needs a saved, non-draft, non-cancelled invoice with an open amount; cancelling
    /// also needs a selected payment that is still active.
    /// </summary>
    private void UpdatePaymentButtons()
    {
        if (AddPaymentButton is null) return;
        var canRecord =
            !_fullReadOnly
            && _invoice.Id > 0
            && _invoice.Status is not InvoiceStatus.Cancelled and not InvoiceStatus.Draft
            && _invoice.OpenAmount > 0m;
        AddPaymentButton.IsEnabled = canRecord;
        EmptyAddPaymentButton.IsEnabled = canRecord;
        CancelPaymentButton.IsEnabled = !_fullReadOnly
            && _invoice.Id > 0
            && _invoice.Status != InvoiceStatus.Cancelled
            && PaymentsGrid.SelectedItem is PaymentRow { IsCancelled: false };
    }

    private void UpdatePaymentSummary()
    {
        if (PaymentsStatusText is null) return;
        // An overpaid invoice shows the excess instead of its status; for example, a total of
        // 100.00 with 120.00 paid shows 20.00.
        var summaryStatus = _invoice.IsOverpaid
            ? $"{UiText.T("OverpaidAmount")}: {_invoice.Currency} {(_invoice.PaidAmount - _invoice.TotalGross).ToString("N2", UiText.Culture)}"
            : UiText.Status(_invoice.Status);
        PaymentsInvoiceNoText.Text = _invoice.InvoiceNo;
        PaymentsStatusText.Text = summaryStatus;
        PaymentsTotalText.Text = _invoice.Currency + " " + _invoice.TotalGross.ToString("N2", UiText.Culture);
        PaymentsPaidText.Text = _invoice.Currency + " " + _invoice.PaidAmount.ToString("N2", UiText.Culture);
        PaymentsOpenText.Text = _invoice.Currency + " " + _invoice.OpenAmount.ToString("N2", UiText.Culture);
    }

    /// <summary>
    /// Without a SourceQuoteId, or when the quote is not found, the tab shows the stored quote
    /// number or a placeholder, fills the rest with dashes or blanks, and disables the open button.
    /// </summary>
    private void LoadSourceQuote()
    {
        _sourceQuote = _invoice.SourceQuoteId is { } id ? _services.Quotes.GetById(id) : null;
        if (_sourceQuote is null)
        {
            var sourceNo = string.IsNullOrWhiteSpace(_invoice.SourceQuoteNo) ? UiText.T("NoSourceQuote") : _invoice.SourceQuoteNo;
            SourceQuoteHintText.Text = sourceNo;
            QuoteNoText.Text = sourceNo;
            QuoteCustomerText.Text = string.Empty;
            QuoteStatusText.Text = string.Empty;
            QuoteDateText.Text = string.Empty;
            QuoteValidUntilText.Text = string.Empty;
            QuoteDatesText.Text = string.Empty;
            QuoteTitleText.Text = string.Empty;
            QuoteNotesBox.Text = string.Empty;
            QuoteOverviewNoText.Text = sourceNo;
            QuoteOverviewStatusText.Text = "—";
            QuoteOverviewCustomerText.Text = "—";
            QuoteTotalText.Text = "—";
            OpenQuoteButton.IsEnabled = false;
            return;
        }

        // The customer name falls back from the quote's customer to the invoice's customer, then
        // to empty.
        var customer = _sourceQuote.Customer?.Name ?? _invoice.Customer?.Name ?? string.Empty;
        var status = UiText.QuoteStatusLabel(_sourceQuote.Status);
        var quoteDate = _sourceQuote.QuoteDate.ToString("d", UiText.Culture);
        var validUntil = _sourceQuote.ValidUntil.ToString("d", UiText.Culture);
        SourceQuoteHintText.Text = UiText.T("SourceQuoteRelationHint");
        QuoteNoText.Text = _sourceQuote.QuoteNo;
        QuoteCustomerText.Text = customer;
        QuoteStatusText.Text = status;
        QuoteDateText.Text = quoteDate;
        QuoteValidUntilText.Text = validUntil;
        QuoteDatesText.Text = quoteDate + " · " + validUntil;
        QuoteTitleText.Text = _sourceQuote.Title ?? string.Empty;
        QuoteNotesBox.Text = _sourceQuote.Notes ?? string.Empty;
        QuoteOverviewNoText.Text = _sourceQuote.QuoteNo;
        QuoteOverviewStatusText.Text = status;
        QuoteOverviewCustomerText.Text = customer;
        QuoteTotalText.Text = _sourceQuote.Currency + " " + _sourceQuote.TotalGross.ToString("N2", UiText.Culture);
        OpenQuoteButton.IsEnabled = true;
    }

    /// <summary>
    /// Reloads the quote by id before opening it. It opens read-only when the service is read-only
    /// or the quote is Accepted, Rejected or Expired; the editor's result is not used here.
    /// </summary>
    private void OpenQuote_Click(object sender, RoutedEventArgs e)
    {
        if (_sourceQuote is null) return;
        var quote = _services.Quotes.GetById(_sourceQuote.Id);
        if (quote is null) return;
        var readOnly = _services.IsReadOnly || quote.Status is QuoteStatus.Accepted or QuoteStatus.Rejected or QuoteStatus.Expired;
        var window = new QuoteEditorWindow(_services, quote, readOnly, readOnly ? UiText.T("QuoteReadOnlyReason") : null)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void ChangeNumber_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the checks from BindHeader, because the number may have changed or a PDF may
        // have been created since then.
        if (_financialReadOnly || _invoice.Id <= 0 || !_services.InvoiceService.CanChangeInvoiceNumber(_invoice))
        {
            WindowHelpers.Info(this, UiText.T("InvoiceNumberChangeNotAllowed"), UiText.T("ChangeInvoiceNumber"));
            return;
        }

        var window = new InvoiceNumberCorrectionWindow(_invoice.InvoiceNo) { Owner = this };
        if (window.ShowDialog() != true) return;
        if (!WindowHelpers.Confirm(this, UiText.T("InvoiceNumberCorrectionConfirm"), UiText.T("ChangeInvoiceNumber")))
            return;

        try
        {
            // The number, payment reference, reference type, IBAN snapshot and PDF timestamp that
            // the service returns replace the local ones, so the form and a later save use them.
            var updated = _services.InvoiceService.ChangeInvoiceNumber(_invoice.Id, window.NewInvoiceNumber, window.Reason);
            _invoice.InvoiceNo = updated.InvoiceNo;
            _invoice.PaymentReference = updated.PaymentReference;
            _invoice.PaymentReferenceType = updated.PaymentReferenceType;
            _invoice.PaymentAccountIbanSnapshot = updated.PaymentAccountIbanSnapshot;
            _invoice.PdfCreatedAt = updated.PdfCreatedAt;
            NumberBox.Text = updated.InvoiceNo;
            ReferenceBox.Text = updated.PaymentReference;
            Title = string.Format(UiText.Culture, UiText.T("InvoiceEditTitle"), updated.InvoiceNo);
            if (_financialReadOnly)
                Title += " - " + UiText.T("ReadOnlyMode");
            TitleText.Text = Title;
            PaymentsInvoiceNoText.Text = updated.InvoiceNo;
            // Re-evaluated against the returned invoice, which may no longer allow another change.
            ChangeNumberButton.IsEnabled = _services.InvoiceService.CanChangeInvoiceNumber(updated);
            WindowHelpers.Info(this, UiText.T("InvoiceNumberChanged"), UiText.T("ChangeInvoiceNumber"));
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("ChangeInvoiceNumber"));
        }
    }

    private bool HasActiveLineEditTransaction()
    {
        // The grid's item collection also implements IEditableCollectionView, which reports an
        // open add or edit transaction.
        System.ComponentModel.IEditableCollectionView items = LinesGrid.Items;
        return items is { IsAddingNew: true } or { IsEditingItem: true };
    }

    /// <summary>
    /// Commits the cell first and then the row; invalid input can leave the edit open, and that
    /// case is reported as false.
    /// </summary>
    private bool CommitLineEdits()
    {
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        return !HasActiveLineEditTransaction();
    }

    private void RefreshLinesGridWhenSafe()
    {
        if (HasActiveLineEditTransaction()) return;
        LinesGrid.Items.Refresh();
    }

    /// <summary>
    /// Read-only invoices report success without saving, so Save and Ctrl+Enter just close the
    /// window; a financially locked one saves when its notes, which stay editable, were changed.
    /// Customer, number and at least one line are required.
    /// </summary>
    private bool TrySaveInvoice()
    {
        if (_financialReadOnly && (_fullReadOnly || NotesBox.Text == (_invoice.Notes ?? string.Empty))) return true;
        if (!CommitLineEdits())
        {
            WindowHelpers.Warning(this, UiText.T("InvalidNumberInLines"), UiText.T("Validation"));
            return false;
        }

        try
        {
            // Syncs with the header; for a financially locked invoice the header controls are
            // disabled, so only the notes can carry new input.
            SyncInvoiceFromForm(true);
            // The customer id stays 0 when no customers exist, which fails this check.
            if (_invoice.CustomerId == 0 || string.IsNullOrWhiteSpace(_invoice.InvoiceNo) || _invoice.Lines.Count == 0)
            {
                WindowHelpers.Warning(this, UiText.T("InvoiceRequired"), UiText.T("Validation"));
                return false;
            }
            _services.InvoiceService.Save(_invoice);
            return true;
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("Invoice"));
            return false;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Fully read-only windows close without saving; otherwise DialogResult true is set only
        // after a successful save.
        if (_fullReadOnly)
        {
            Close();
            return;
        }

        if (TrySaveInvoice())
            DialogResult = true;
    }
    private void Pdf_Click(object sender, RoutedEventArgs e)
    {
        // The file is chosen first, so cancelling the dialog also skips saving. The suggested name
        // joins the localized word for invoice and the number, each passed through Safe.
        var path = WindowHelpers.ChooseSaveFile(this, UiText.T("FileFilterPdf"), Safe(UiText.T("Invoice")) + "_" + Safe(_invoice.InvoiceNo) + ".pdf", UiText.T("InvoicePdfSaveTitle"));
        if (path is null) return;
        // Editable invoices are saved before export, and a failed save aborts it; locked invoices
        // export as they are shown.
        if (!_financialReadOnly && !TrySaveInvoice()) return;
        _unsavedChanges.MarkClean();
        try
        {
            // Other invoices created from the same quote are passed to the export.
            var quoteInvoices = _invoice.SourceQuoteId is { } quoteId
                ? _services.InvoiceService.GetInvoicesForQuote(quoteId)
                : Array.Empty<Invoice>();
            InvoicePdfExportFlow.Save(this, _services, _invoice, path, quoteInvoices);
            // The PDF time is recorded only for saved invoices on a writable service, and number
            // correction is then disabled.
            if (_invoice.Id > 0 && !_services.IsReadOnly)
            {
                var pdfCreatedAt = DateTime.Now;
                _services.Invoices.MarkPdfCreated(_invoice.Id, pdfCreatedAt);
                _invoice.PdfCreatedAt = pdfCreatedAt;
                ChangeNumberButton.IsEnabled = false;
            }
            // A failure to open the exported file is only logged, because the PDF itself was
            // already written.
            try { WindowHelpers.OpenFile(path); }
            catch (Exception openEx) { AppLog.Warning($"Invoice PDF open failed: {openEx.Message}"); }
        }
        catch (Exception ex) { WindowHelpers.Error(this, ex, UiText.T("PdfTitle")); }
    }

    /// <summary>
    /// Only disables controls and never re-enables them. Notes stay editable and Save stays enabled
    /// unless the window is fully read-only.
    /// </summary>
    private void ApplyReadOnlyMode()
    {
        if (!_financialReadOnly) return;
        CustomerBox.IsEnabled = false;
        StatusBox.IsEnabled = false;
        InvoiceDatePicker.IsEnabled = false;
        DueDatePicker.IsEnabled = false;
        InvoiceTypeBox.IsEnabled = false;
        InstallmentBox.IsEnabled = false;
        DocumentTitleBox.IsEnabled = false;
        ChangeNumberButton.IsEnabled = false;
        LinesGrid.IsReadOnly = true;
        ProductQuickBox.IsEnabled = false;
        QuantityQuickBox.IsEnabled = false;
        AddProductButton.IsEnabled = false;
        AddFreeLineButton.IsEnabled = false;
        AddDiscountLineButton.IsEnabled = false;
        EditDescriptionButton.IsEnabled = false;
        RemoveLineButton.IsEnabled = false;
        AiDraftButton.IsEnabled = false;
        SaveButton.IsEnabled = !_fullReadOnly;
        if (_fullReadOnly)
            NotesBox.IsReadOnly = true;
        UpdatePaymentButtons();
    }

    private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from inner comboboxes and grids, so only events raised by
        // the tab control itself are handled.
        if (!_uiReady || !ReferenceEquals(e.Source, EditorTabs)) return;

        // Opening the payments tab reloads the stored data, which can apply the paid lock.
        if (PaymentsTab.IsSelected)
        {
            ReloadInvoiceFromRepository();
            RefreshPayments();
            RecalculatePreview();
        }
    }

    /// <summary>
    /// Below 1120 pixels of width, the hint texts are hidden and the overview columns' minimum
    /// widths shrink.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (LinesGridHintText is null || AiDraftHintText is null) return;

        var narrow = ActualWidth < 1120;
        LinesGridHintText.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        AiDraftHintText.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        DetailsOverviewColumn.MinWidth = narrow ? 230 : 260;
        PositionsOverviewColumn.MinWidth = narrow ? 220 : 235;
        PaymentsOverviewColumn.MinWidth = narrow ? 230 : 260;
        SourceQuoteOverviewColumn.MinWidth = narrow ? 230 : 260;
    }

    /// <summary>
    /// F1 opens help; Ctrl+Enter does the same as the Save button, closing a fully read-only window
    /// and otherwise closing only after a successful save.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            new HelpWindow(null) { Owner = this }.ShowDialog();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (_fullReadOnly)
            {
                Close();
            }
            else if (TrySaveInvoice())
            {
                DialogResult = true;
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// The ToString overrides in these option records supply the text shown for each option.
    /// </summary>
    public sealed record LineTypeOption(DocumentLineType Value, string Text)
    {
        public override string ToString() => Text;
    }
    public sealed record DiscountOption(DiscountType Value, string Text)
    {
        public override string ToString() => Text;
    }
    private sealed record StatusOption(InvoiceStatus Value, string Text)
    {
        public override string ToString() => Text;
    }
    private sealed record TypeOption(InvoiceType Value, string Text)
    {
        public override string ToString() => Text;
    }
    /// <summary>
    /// A display row with preformatted text; Id links it back to the payment in _invoice.Payments.
    /// </summary>
    private sealed record PaymentRow(
        int Id,
        string Date,
        decimal Amount,
        string Currency,
        string Reference,
        string Source,
        string PaymentMethod,
        string State,
        string CancelReason,
        string Notes,
        bool IsCancelled);
    /// <summary>
    /// An unsaved invoice may start only as Draft, Open or Sent; a saved one gets the manual
    /// targets InvoiceStatusPolicy allows from its current status.
    /// </summary>
    private static IEnumerable<InvoiceStatus> AllowedEditorStatuses(Invoice invoice) =>
        invoice.Id == 0
            ? new[] { InvoiceStatus.Draft, InvoiceStatus.Open, InvoiceStatus.Sent }
            : InvoiceStatusPolicy.ManualTargets(invoice.Status);
    /// <summary>
    /// Replaces each character that is not allowed in a file name with '_', and turns null into an
    /// empty string; for example, "A/1" becomes "A_1".
    /// </summary>
    private static string Safe(string value) => string.Concat((value ?? string.Empty).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
    /// <summary>
    /// Whitespace-only text becomes null; any other text is trimmed.
    /// </summary>
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
