/*
 * Modal dialog that shows a summary of one payment and collects a cancellation reason. OK closes
 * it with a true result only when the trimmed reason has at least three characters and the user
 * confirms.
 */
using VelteLio.Domain;
using System.Windows;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class PaymentCancelWindow
{
    public PaymentCancelWindow(Payment payment)
    {
        InitializeComponent();
        Title = UiText.T("PaymentCancel");
        TitleText.Text = UiText.T("PaymentCancel");
        ConfirmButton.Content = UiText.T("PaymentCancel");
        // The summary shows the short date, then currency and amount with two decimals, then the
        // reference, or the source label when the reference is null.
        PaymentText.Text = $"{payment.PaymentDate.ToString("d", UiText.Culture)} · {payment.Currency} {payment.Amount.ToString("N2", UiText.Culture)} · {payment.Reference ?? UiText.PaymentSourceLabel(payment.Source)}";
    }

    public string Reason => ReasonBox.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Length is counted after Trim, so "  ab " is rejected.
        if (Reason.Length < 3)
        {
            WindowHelpers.Info(this, UiText.T("PaymentCancelReasonMinLength"));
            return;
        }
        if (!WindowHelpers.Confirm(this, UiText.T("PaymentCancelConfirm"), UiText.T("Payments")))
        {
            return;
        }
        DialogResult = true;
    }
}
