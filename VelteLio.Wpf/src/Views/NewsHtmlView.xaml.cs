using System.Windows;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Shows the HTML of a news article in the theme's colours, or a message when there is none.
/// </summary>
public partial class NewsHtmlView
{
    private string? _content;

    public NewsHtmlView()
    {
        InitializeComponent();
        // The browser navigates once it is in a window; a theme switch renders the article again.
        Loaded += (_, _) =>
        {
            ThemeManager.ThemeChanged += ThemeManager_ThemeChanged;
            Render();
        };
        Unloaded += (_, _) => ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;
    }

    public void ShowContent(string content)
    {
        _content = content ?? string.Empty;
        EmptyText.Visibility = Visibility.Collapsed;
        Browser.Visibility = Visibility.Visible;
        Render();
    }

    /// <summary>
    /// The browser is hidden, since nothing can be drawn over it.
    /// </summary>
    public void ShowEmpty(string message)
    {
        _content = null;
        EmptyText.Text = message;
        EmptyText.Visibility = Visibility.Visible;
        Browser.Visibility = Visibility.Collapsed;
    }

    private void Render()
    {
        if (_content is null || !IsLoaded)
            return;
        var html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">" +
            "<style>body { font-family: \"Segoe UI\", Arial, sans-serif; font-size: 14px; line-height: 1.5; margin: 12px 16px; }</style>" +
            "</head><body>" + _content + "</body></html>";
        Browser.NavigateToString(ThemeHtml.Inject(html, ThemeHtml.BuildHelpCss()));
    }

    private void ThemeManager_ThemeChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Render);
}
