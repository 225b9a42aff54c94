/*
 * Dialog for correcting an invoice number: it shows the current number and prefills the edit box
 * with it, fully selected. OK closes the dialog with a true result only after validation, and
 * callers then read the trimmed NewInvoiceNumber and Reason.
 */
using System.Windows;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class InvoiceNumberCorrectionWindow : Window
{
    public string NewInvoiceNumber => NumberBox.Text.Trim();
    public string Reason => ReasonBox.Text.Trim();

    public InvoiceNumberCorrectionWindow(string currentInvoiceNumber)
    {
        InitializeComponent();
        CurrentNumberText.Text = currentInvoiceNumber;
        NumberBox.Text = currentInvoiceNumber;
        NumberBox.SelectAll();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Both values are trimmed first, so a reason of " ab " counts as two characters and keeps
        // the dialog open.
        if (string.IsNullOrWhiteSpace(NewInvoiceNumber) || Reason.Length < 3)
        {
            WindowHelpers.Info(this, UiText.T("InvoiceNumberCorrectionValidation"), UiText.T("Validation"));
            return;
        }

        DialogResult = true;
    }
}
