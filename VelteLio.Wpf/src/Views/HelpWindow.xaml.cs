/*
 * Shows the localized offline HTML help in an embedded browser, optionally scrolled to a named
 * element. LoadHelp runs on Loaded, and again after each theme change while the window is loaded.
 * It picks the file for the current language with a German fallback and rewrites the relative logo
 * path to an absolute file URI. It then injects theme CSS and an optional scroll script through
 * ThemeHtml and navigates to the resulting string. OpenExternalFallback uses the same file choice
 * to hand the help to the system's default handler.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Embedded offline help window.  It loads a local HTML documentation file, optionally scrolls
/// to a named element and follows the application theme through the DOM rather than replacing
/// the whole surface behind the text.
/// </summary>
public partial class HelpWindow : Window
{
    private readonly string? _anchor;

    public HelpWindow(string? anchor = null)
    {
        InitializeComponent();
        // Trims the anchor and strips leading '#', so "#vat" and "vat" address the same element; a
        // blank anchor means no scrolling.
        _anchor = string.IsNullOrWhiteSpace(anchor)
            ? null
            : anchor.Trim().TrimStart('#');
        Title = UiText.T("HelpWindowTitle");
        Loaded += (_, _) => LoadHelp();
        ThemeManager.ThemeChanged += ThemeManager_ThemeChanged;
        // ThemeChanged is a static event, so without this unsubscription it would keep a reference
        // to the closed window.
        Closed += (_, _) => ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;
    }

    private void LoadHelp()
    {
        var path = HelpFilePath();
        if (!File.Exists(path))
        {
            // Falls back to the German help when the localized file is absent.
            path = Path.Combine(AppContext.BaseDirectory, "Help", "help.de.html");
        }

        if (!File.Exists(path))
        {
            ThemeMessageBox.Show(this, UiText.T("HelpOpenErrorMessage"), UiText.T("HelpOpenErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var html = File.ReadAllText(path);

            var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "logo_banner_top.png");
            if (File.Exists(logoPath))
            {
                // The page is passed to the browser as a string, so each occurrence of the
                // relative logo path, matched case-insensitively, is replaced with an absolute
                // file URI.
                html = html.Replace("../Assets/Brand/logo_banner_top.png",
                    new Uri(logoPath).AbsoluteUri, StringComparison.OrdinalIgnoreCase);
            }

            string? scroll = null;
            if (!string.IsNullOrWhiteSpace(_anchor))
            {
                // The anchor is escaped so it stays inside the single-quoted JavaScript string.
                var encodedAnchor = JsEncode(_anchor);
                // The lookup waits for the page's load event so that the target element exists; an
                // unknown id does nothing.
                scroll = "<script>window.addEventListener('load',function(){" +
                    $"var e=document.getElementById('{encodedAnchor}');" +
                    "if(e)e.scrollIntoView(true);});</script>";
            }

            html = ThemeHtml.Inject(html, ThemeHtml.BuildHelpCss(), scroll);
            HelpBrowser.NavigateToString(html);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not open WPF help content.", ex);
            ThemeMessageBox.Show(this, UiText.T("HelpOpenErrorMessage"),
                UiText.T("HelpOpenErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Languages without their own file map to the German file name.
    /// </summary>
    private static string HelpFilePath() => Path.Combine(
            AppContext.BaseDirectory,
            "Help",
            UiText.CurrentLanguage switch
            {
                CustomerLanguage.FR => "help.fr.html",
                CustomerLanguage.IT => "help.it.html",
                CustomerLanguage.EN => "help.en.html",
                _ => "help.de.html"
            });

    private void ThemeManager_ThemeChanged(object? sender, EventArgs e)
    {
        if (IsLoaded)
        {
            // Reloading rebuilds the page with the new theme CSS, and the injected scroll script
            // runs again on that load.
            Dispatcher.BeginInvoke(LoadHelp);
        }
    }

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added for quotes and newlines are not
    /// doubled; carriage returns are dropped.
    /// </summary>
    private static string JsEncode(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marking the key handled keeps Escape from reaching the browser after it closes the
        // window.
        e.Handled = true;
        Close();
    }

    /// <summary>
    /// Last-resort help fallback that opens the localized help file with the system's default handler.
    /// </summary>
    public static void OpenExternalFallback()
    {
        var helpPath = HelpFilePath();
        if (!File.Exists(helpPath))
        {
            // If the localized help file is missing, fall back to the German help.
            helpPath = Path.Combine(AppContext.BaseDirectory, "Help", "help.de.html");
        }

        if (!File.Exists(helpPath))
        {
            // Returns silently when no help file exists at all.
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(helpPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not open an external WPF help link.", ex);
        }
    }
}
