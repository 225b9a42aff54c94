/*
 * A dialog for entering a PDF theme color as a hex string, with a live preview. Each text change
 * is checked through PdfThemeColor.TryNormalize, which switches the preview brush and the Apply
 * button on or off. Apply stores the normalized value in SelectedColor and closes the dialog with
 * DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class PdfColorWindow : Window
{
    /// <summary>
    /// This value is what a caller gets if it reads the property without a successful Apply.
    /// </summary>
    public string SelectedColor { get; private set; } = "#1565C0";

    public PdfColorWindow(string currentColor)
    {
        InitializeComponent();
        Title = UiText.T("PdfColorCustom");
        TitleText.Text = UiText.T("PdfColorCustom");
        CancelButton.Content = UiText.T("Cancel");
        ApplyButton.Content = UiText.T("LogoCropApply");
        ValidationText.Text = UiText.T("TipPdfColor");
        HexBox.Text = PdfThemeColor.NormalizeOrDefault(currentColor);
        HexBox.SelectAll();
        Loaded += (_, _) =>
        {
            HexBox.Focus();
        };
        UpdatePreview();
    }

    private void HexBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Guards against running before all named elements are assigned, for example if
        // TextChanged fires while InitializeComponent is still running.
        if (PreviewBorder is null || ApplyButton is null || HexBox is null)
            return;

        if (PdfThemeColor.TryNormalize(HexBox.Text, out var normalized))
        {
            PreviewBorder.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(normalized)!);
            ApplyButton.IsEnabled = true;
            ValidationText.Text = UiText.T("TipPdfColor");
            return;
        }

        PreviewBorder.Background = Brushes.Transparent;
        ApplyButton.IsEnabled = false;
        // Shows the expected format in place of the tip while the input is invalid.
        ValidationText.Text = "#RRGGBB";
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Validated again so that SelectedColor only ever receives a normalized value.
        if (!PdfThemeColor.TryNormalize(HexBox.Text, out var normalized))
            return;

        SelectedColor = normalized;
        DialogResult = true;
    }
}
