using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Asks for an amount or a percentage; Value and IsPercent are read after OK.
/// </summary>
public partial class AmountPromptWindow
{
    public decimal Value { get; private set; }

    public bool IsPercent => PercentOption.IsChecked == true;

    public AmountPromptWindow(string title, string prompt, bool isPercent = false, string? defaultValue = null)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        PercentOption.Content = UiText.T("DiscountTypePercent");
        AmountOption.Content = UiText.T("DiscountTypeAmount");
        CancelButton.Content = UiText.T("Cancel");
        OkButton.Content = UiText.T("Ok");
        PercentOption.IsChecked = isPercent;
        AmountOption.IsChecked = !isPercent;
        ValueBox.Text = defaultValue ?? string.Empty;
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Whether the amount fits the quote is checked by the billing service.
            // The prompt asks for a percentage as "30%"; the sign selects the percent option.
            var text = ValueBox.Text.Trim();
            if (text.EndsWith('%'))
            {
                PercentOption.IsChecked = true;
                text = text.TrimEnd('%', ' ');
            }
            Value = WindowHelpers.ParseDecimal(text, UiText.T("Amount"));
        }
        catch (InvalidOperationException exception)
        {
            ValidationText.Text = exception.Message;
            ValidationText.Visibility = System.Windows.Visibility.Visible;
            ValueBox.Focus();
            return;
        }

        DialogResult = true;
    }
}
