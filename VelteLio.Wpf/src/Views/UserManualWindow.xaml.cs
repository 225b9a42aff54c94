/*
 * Shows the user manual as themed HTML in a browser control and can save it as a PDF. The markdown
 * is loaded once per window, then rendered to HTML with theme CSS on load and again after every
 * theme change. An optional character position marks a spot to scroll to.
 */
using System.Windows;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class UserManualWindow : Window
{
    /// <summary>
    /// Negative positions are turned into null, so no scroll target is rendered.
    /// </summary>
    private readonly int? _navigationStartChar;
    private readonly CustomerLanguage _manualLanguage;
    /// <summary>
    /// Cached after the first successful load, so a theme change only renders again without
    /// rereading the file.
    /// </summary>
    private string? _markdown;

    public UserManualWindow(int? navigationStartChar = null, CustomerLanguage? manualLanguage = null)
    {
        InitializeComponent();
        _navigationStartChar = navigationStartChar is >= 0 ? navigationStartChar : null;
        _manualLanguage = manualLanguage ?? UiText.CurrentLanguage;
        Title = UiText.T("UserManualWindowTitle");
        SavePdfButton.Content = UiText.T("UserManualSavePdf");
        CloseButton.Content = UiText.T("Close");
        PreviewKeyDown += Window_PreviewKeyDown;
        // Loading waits until the window and browser control exist.
        Loaded += (_, _) => LoadManual();
        ThemeManager.ThemeChanged += ThemeManager_ThemeChanged;
        // ThemeChanged is static, so without this removal the closed window would stay referenced
        // and keep re-rendering.
        Closed += (_, _) => ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;
    }

    private void LoadManual()
    {
        try
        {
            _markdown ??= UserManualDocumentService.LoadMarkdown(AppContext.BaseDirectory, _manualLanguage);
            var html = UserManualDocumentService.RenderHtmlDocument(_markdown, _manualLanguage, _navigationStartChar);
            if (_navigationStartChar.HasValue)
            {
                // The script scrolls to the element with id qrf-manual-target if one is present.
                // Without a closing body tag, nothing is injected.
                html = html.Replace(
                    "</body>",
                    "<script>window.addEventListener('load',function(){var e=document.getElementById('qrf-manual-target');if(e)e.scrollIntoView(true);});</script></body>",
                    StringComparison.OrdinalIgnoreCase);
            }
            // The CSS is built on every render, so it matches the theme active at that time.
            html = ThemeHtml.Inject(html, ThemeHtml.BuildManualCss());
            ManualBrowser.NavigateToString(html);
            SavePdfButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            SavePdfButton.IsEnabled = false;
            AppLog.Error("Could not load the WPF user manual.", ex);
            WindowHelpers.Warning(this, UiText.T("UserManualOpenErrorMessage"), UiText.T("UserManualOpenErrorTitle"));
        }
    }

    private void ThemeManager_ThemeChanged(object? sender, EventArgs e)
    {
        // Before Loaded, nothing needs to happen, because the Loaded handler renders with the
        // current theme.
        if (IsLoaded)
        {
            // Das Neuladen wird verzögert, damit der laufende Theme-Wechsel
            // zuerst abgeschlossen wird.
            Dispatcher.BeginInvoke(LoadManual);
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        Close();
        e.Handled = true;
    }

    private void Pdf_Click(object sender, RoutedEventArgs e)
    {
        // Returns early when loading failed or has not run, since the PDF is made from the
        // markdown.
        if (string.IsNullOrWhiteSpace(_markdown))
        {
            return;
        }
        // Any language other than FR, IT or EN gets the DE suffix in the default file name.
        var languageSuffix = _manualLanguage switch
        {
            CustomerLanguage.FR => "FR",
            CustomerLanguage.IT => "IT",
            CustomerLanguage.EN => "EN",
            _ => "DE"
        };
        var fileName = WindowHelpers.ChooseSaveFile(
            this,
            UiText.T("FileFilterPdf"),
            AppText.Format("UserManualPdfDefaultFileName", languageSuffix),
            UiText.T("UserManualSavePdfTitle"));
        if (fileName is null)
        {
            return;
        }

        try
        {
            // Generation runs synchronously on the UI thread; the finally block turns the button
            // back on even after an error.
            SavePdfButton.IsEnabled = false;
            UserManualDocumentService.GeneratePdf(_markdown, fileName, UiText.T("UserManualWindowTitle"));
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not save the WPF user manual as PDF.", ex);
            WindowHelpers.Error(this, ex, UiText.T("UserManualPdfSaveErrorTitle"));
        }
        finally
        {
            SavePdfButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
