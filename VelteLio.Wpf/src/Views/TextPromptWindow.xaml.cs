/*
 * Asks the user for one line of text in a modal window: the constructor sets the title, prompt and
 * starting text, selects that text once the window has loaded, and OK closes with a true result
 * unless a required answer is blank.
 */
namespace VelteLio.Wpf.Views;

public partial class TextPromptWindow
{
    private readonly bool _required;

    public string Value => ValueBox.Text.Trim();

    public TextPromptWindow(string title, string prompt, bool required = true, string? initialValue = null)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = initialValue ?? string.Empty;
        _required = required;
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Text that is only whitespace counts as blank, which matches Value because Value returns
        // the trimmed text.
        if (_required && string.IsNullOrWhiteSpace(ValueBox.Text))
        {
            ValidationText.Text = VelteLio.Wpf.Infrastructure.UiText.T("ReasonRequired");
            ValidationText.Visibility = System.Windows.Visibility.Visible;
            ValueBox.Focus();
            return;
        }

        DialogResult = true;
    }
}
