using System.Windows;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Choice prompt shown after a quote is accepted. The user picks how to continue: a
/// standard invoice, an aconto (Abschlagsrechnung) invoice, or to cancel.
/// </summary>
public partial class QuoteAcceptedBillingWindow : Window
{
    /// <summary>
    /// Defaults to the enum's zero value until a button is clicked, so closing via the title bar
    /// leaves it unset; read it only when ShowDialog returned true.
    /// </summary>
    internal QuoteAcceptedBillingChoice Choice { get; private set; }

    public QuoteAcceptedBillingWindow()
    {
        InitializeComponent();
    }

    private void Standard_Click(object sender, RoutedEventArgs e)
    {
        Choice = QuoteAcceptedBillingChoice.StandardInvoice;
        DialogResult = true;
    }

    private void Akonto_Click(object sender, RoutedEventArgs e)
    {
        Choice = QuoteAcceptedBillingChoice.AkontoInvoice;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = QuoteAcceptedBillingChoice.Cancel;
        // Setting DialogResult closes the window, so each handler ends the dialog after recording
        // the choice.
        DialogResult = false;
    }
}
