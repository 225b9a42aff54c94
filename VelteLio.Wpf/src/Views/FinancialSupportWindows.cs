/*
 * Two dialogs for recording and reviewing payments against one invoice. PaymentsWindow lists the
 * invoice's payments and its totals. Its add and cancel buttons are enabled only when the services
 * are not read-only and the invoice or payment state allows the action. After any change it
 * reloads everything from the services instead of editing rows in place. Adding opens
 * PaymentEditWindow, which limits the amount to the invoice's open amount as it was when the
 * dialog opened. Cancelling opens PaymentCancelWindow and passes its Reason on to the services.
 */
using System.Windows;
using System.Windows.Controls;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class PaymentEditWindow : Window
{
    private readonly AppServices _services;
    private readonly Invoice _invoice;
    private readonly decimal _maxAmount;
    private readonly IReadOnlyList<FinancialOption<FinancialPaymentMethod>> _methods;
    public PaymentEditWindow(AppServices services, Invoice invoice)
    {
        InitializeComponent();
        UnsavedChangesGuard.Attach(this);
        _services = services;
        _invoice = invoice;
        // A negative open amount is clamped to zero, so with nothing open every positive entry
        // fails the upper-bound check in Save_Click.
        _maxAmount = Math.Max(0m, invoice.OpenAmount);
        _methods = FinancialUi.PaymentMethods();
        InvoiceText.Text = $"{invoice.InvoiceNo} · {invoice.Customer?.Name} · {UiText.T("OpenAmount")} {invoice.Currency} {_maxAmount.ToString("N2", UiText.Culture)}";
        // Prefills the full open amount, so 120.5 shows as "120.50" with the decimal separator of
        // UiText.Culture. Loaded then selects the text so typing replaces it.
        AmountBox.Text = _maxAmount.ToString("0.00", UiText.Culture);
        DatePicker.SelectedDate = DateTime.Today;
        MethodBox.ItemsSource = _methods;
        MethodBox.SelectedValue = FinancialPaymentMethod.Bank;
        ReferenceBox.Text = invoice.PaymentReference;
        Loaded += (_, _) =>
        {
            AmountBox.Focus();
            AmountBox.SelectAll();
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var amount = WindowHelpers.ParseDecimal(AmountBox.Text, UiText.T("Amount"));
            // Both checks run before RecordPayment, so only amounts in (0, _maxAmount] reach the
            // services. The bound is the value captured in the constructor and is not read again
            // here.
            if (amount <= 0) throw new InvalidOperationException(UiText.T("ErrorPaymentAmountPositive"));
            if (amount > _maxAmount) throw new InvalidOperationException(UiText.T("PaymentExceedsOpenAmount"));
            // A blank reference or blank notes are sent as null and other text is trimmed. A
            // missing date falls back to today, a missing method falls back to Bank, and the
            // source is always "manual".
            _services.Invoices.RecordPayment(_invoice.Id, amount, DateOnly.FromDateTime(DatePicker.SelectedDate ?? DateTime.Today),
                string.IsNullOrWhiteSpace(ReferenceBox.Text) ? null : ReferenceBox.Text.Trim(),
                string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(), "manual",
                MethodBox.SelectedValue is FinancialPaymentMethod m ? m : FinancialPaymentMethod.Bank);
            // This line is reached only if RecordPayment did not throw, so PaymentsWindow reloads
            // only after a successful save. On failure the error is shown and the dialog stays
            // open.
            DialogResult = true;
        }
        catch (Exception ex) { WindowHelpers.Error(this, ex, UiText.T("RecordPayment")); }
    }
}

public partial class PaymentsWindow : Window
{
    private readonly AppServices _services;
    private readonly int _invoiceId;

    public PaymentsWindow(AppServices services, Invoice invoice)
    {
        InitializeComponent();
        _services = services;
        _invoiceId = invoice.Id;
        Heading.Text = $"{UiText.T("Payments")} – {UiText.T("InvoiceNo")} {invoice.InvoiceNo}";
        LoadPayments();
    }

    private void LoadPayments()
    {
        var current = _services.Invoices.GetById(_invoiceId);
        // If the invoice can no longer be found, the window closes rather than show stale data.
        if (current is null) { Close(); return; }
        var rows = _services.Invoices.GetPayments(_invoiceId).Select(p => new PaymentRow(
            p.Id, p.PaymentDate.ToString("d", UiText.Culture), p.Amount, p.Currency,
            FinancialUi.PaymentMethodLabel(p.PaymentMethod), UiText.PaymentSourceLabel(p.Source),
            p.Reference ?? string.Empty,
            p.IsCancelled ? UiText.T("PaymentCancelledState") : UiText.T("PaymentActiveState"),
            StatusToneMapper.ForFinancialState(p.IsCancelled),
            p.Notes ?? string.Empty, p.CancelReason ?? string.Empty, p.IsCancelled)).ToList();
        Grid.ItemsSource = rows;
        Summary.Text = $"{UiText.T("Total")} {current.Currency} {current.TotalGross.ToString("N2", UiText.Culture)} · {UiText.T("PaidAmount")} {current.PaidAmount.ToString("N2", UiText.Culture)} · {UiText.T("OpenAmount")} {current.OpenAmount.ToString("N2", UiText.Culture)}";
        // The same conditions are checked again in AddPayment_Click against freshly loaded data,
        // where each failure gets its own message.
        AddPaymentButton.IsEnabled = !_services.IsReadOnly && current.Status is not InvoiceStatus.Cancelled and not InvoiceStatus.Draft
            && current.OpenAmount > 0;
        UpdateActions();
    }

    /// <summary>
    /// Null when no row is selected.
    /// </summary>
    private PaymentRow? Selected => Grid?.SelectedItem as PaymentRow;

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActions();

    private void UpdateActions()
    {
        // Only an active payment can be cancelled, so selecting an already cancelled row leaves
        // the button disabled.
        CancelPaymentButton.IsEnabled = !_services.IsReadOnly && Selected is { IsCancelled: false };
    }

    private void AddPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_services.IsReadOnly) return;
        var current = _services.Invoices.GetById(_invoiceId);
        if (current is null) return;
        if (current.Status == InvoiceStatus.Cancelled)
        {
            WindowHelpers.Info(this, UiText.T("InvoiceCannotRecordCancelled"));
            return;
        }
        if (current.Status == InvoiceStatus.Draft)
        {
            WindowHelpers.Info(this, UiText.T("InvoiceCannotRecordDraft"));
            return;
        }
        if (current.OpenAmount <= 0)
        {
            WindowHelpers.Info(this, UiText.T("NoOpenAmount"));
            return;
        }
        var dialog = new PaymentEditWindow(_services, current) { Owner = this };
        if (dialog.ShowDialog() == true) LoadPayments();
    }

    private void CancelPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_services.IsReadOnly || Selected is null) return;
        // Looks the payment up again by the row's Id so the cancelled check uses current data
        // rather than the row snapshot.
        var current = _services.Invoices.GetPayments(_invoiceId).FirstOrDefault(p => p.Id == Selected.Id);
        if (current is null) return;
        if (current.IsCancelled)
        {
            WindowHelpers.Info(this, UiText.T("PaymentAlreadyCancelled"));
            return;
        }
        var dialog = new PaymentCancelWindow(current) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // If this throws, the error is shown and the list is not reloaded.
            _services.Invoices.CancelPayment(current.Id, dialog.Reason);
            LoadPayments();
        }
        catch (Exception ex) { WindowHelpers.Error(this, ex); }
    }

    /// <summary>
    /// A display-only projection. IsCancelled is kept as a bool for UpdateActions, next to the
    /// localized State text.
    /// </summary>
    private sealed record PaymentRow(int Id, string Date, decimal Amount, string Currency, string Method,
        string Source, string Reference, string State, string StatusTone, string Notes, string CancelReason, bool IsCancelled);
}
