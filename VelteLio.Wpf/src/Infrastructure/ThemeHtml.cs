using System.Windows.Media;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// Carries the current theme's colours into HTML shown in a browser control: a style sheet added
/// after the page's own, so the page keeps its layout and takes the theme's colours.
/// </summary>
internal static class ThemeHtml
{
    /// <summary>
    /// The style goes before the closing head tag and the script before the closing body tag;
    /// without those tags they go at the start and the end.
    /// </summary>
    public static string Inject(string html, string css, string? scrollScript = null)
    {
        var style = "<style>" + css + "</style>";
        var head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        html = head >= 0 ? html.Insert(head, style) : style + html;
        if (string.IsNullOrEmpty(scrollScript))
            return html;
        var body = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return body >= 0 ? html.Insert(body, scrollScript) : html + scrollScript;
    }

    public static string BuildHelpCss() =>
        $"html, body {{ background: {Color("SurfaceBrush")}; color: {Color("TextPrimaryBrush")}; }}" + ContentCss();

    /// <summary>
    /// The manual shows its body as a sheet on a page background.
    /// </summary>
    public static string BuildManualCss() =>
        $"html {{ background: {Color("SurfaceSecondaryBrush")}; }} body {{ background: {Color("SurfaceBrush")}; color: {Color("TextPrimaryBrush")}; }} " +
        $"a[href^=\"#manual-\"]:hover, a[href^=\"#manual-\"]:focus {{ color: {Color("AccentTextBrush")}; background: {Color("PrimarySubtleBrush")}; }}" +
        ContentCss();

    private static string ContentCss() =>
        $" h1, h2, h3, h4, h5, h6, a {{ color: {Color("AccentTextBrush")}; }}" +
        $" h1, h2, hr, th, td {{ border-color: {Color("BorderBrush")}; }}" +
        $" th, tr:nth-child(even) td, code {{ background: {Color("SurfaceSecondaryBrush")}; color: {Color("TextPrimaryBrush")}; }}" +
        $" blockquote {{ background: {Color("PrimarySubtleBrush")}; border-left-color: {Color("FocusBrush")}; }}" +
        $" pre {{ background: {Color("ElevatedSurfaceBrush")}; color: {Color("TextPrimaryBrush")}; }}";

    /// <summary>
    /// A brush the theme lacks leaves the page's own colour in place.
    /// </summary>
    private static string Color(string key) =>
        System.Windows.Application.Current?.TryFindResource(key) is SolidColorBrush { Color: var c }
            ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
            : "inherit";
}
