/*
 * Loads the Markdown user manual for a customer language from the Help folder, falling back to
 * German, and turns it into either a styled HTML page or an A4 PDF. For HTML, an optional anchor
 * is first inserted at a character offset and chapter anchors are placed before selected top-level
 * headings. YAML front matter is then stripped, and Markdig renders the result into a fixed page
 * template. For PDF, front matter is stripped, manual-internal links become plain text, and
 * QuestPDF lays out the Markdown with a page-numbered footer.
 */
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using VelteLio.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Markdown;

namespace VelteLio.Application.Services;

/// <summary>
/// Builds the manual content shown by the in-app document viewer and exportable as PDF.
/// </summary>
internal static class UserManualDocumentService
{
    /// <summary>
    /// Id of the single anchor InsertRagNavigationTarget places at the requested offset; internal
    /// so other code in the assembly can refer to the same id.
    /// </summary>
    internal const string NavigationTargetElementId = "qrf-manual-target";
    private static readonly MarkdownPipeline HtmlPipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    /// <summary>
    /// Matches, case-insensitively, Markdown links whose target starts with "#manual-", capturing
    /// only the link text, which may not contain "]" or a line break.
    /// </summary>
    private static readonly Regex ManualNavigationLinkRegex = new(@"\[(?<text>[^\]\r\n]+)\]\(#manual-[a-z0-9-]+\)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches whole "# N." lines for the listed chapter numbers only; the literal dot keeps "#
    /// 51." or "# 1." from matching. Every number here needs a key in the dictionary below, or the
    /// lookup in AddManualNavigationTargets throws.
    /// </summary>
    private static readonly Regex ManualNavigationHeadingRegex = new(@"(?m)^# (?<chapter>5|8|9|11|15|18|19|21|22|24|27|30)\.[^\r\n]*(?=\r?$)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly IReadOnlyDictionary<string, string> ManualNavigationTargetsByChapter =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["5"] = "manual-company-files",
            ["8"] = "manual-master-data",
            ["9"] = "manual-customers",
            ["11"] = "manual-products",
            ["15"] = "manual-quotes",
            ["18"] = "manual-invoices",
            ["19"] = "manual-payments",
            ["21"] = "manual-camt",
            ["22"] = "manual-finance",
            ["24"] = "manual-expenses",
            ["27"] = "manual-receipts",
            ["30"] = "manual-assets-position"
        };

    /// <summary>
    /// Any language other than FR, IT and EN maps to the German file.
    /// </summary>
    public static string GetManualFileName(CustomerLanguage language) => language switch
    {
        CustomerLanguage.FR => "VelteLio_User_Manual_RAG_FR.md",
        CustomerLanguage.IT => "VelteLio_User_Manual_RAG_IT.md",
        CustomerLanguage.EN => "VelteLio_User_Manual_RAG_EN.md",
        _ => "VelteLio_User_Manual_RAG_DE.md"
    };

    public static string GetManualPath(string baseDirectory, CustomerLanguage language)
        => Path.Combine(baseDirectory, "Help", GetManualFileName(language));

    /// <summary>
    /// The requested language is tried first and German second; the exception names the requested
    /// path, not the fallback.
    /// </summary>
    public static string LoadMarkdown(string baseDirectory, CustomerLanguage language)
    {
        var path = GetManualPath(baseDirectory, language);
        if (File.Exists(path))
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }

        var fallback = GetManualPath(baseDirectory, CustomerLanguage.DE);
        if (File.Exists(fallback))
        {
            return File.ReadAllText(fallback, Encoding.UTF8);
        }

        throw new FileNotFoundException(AppText.T("UserManualFileNotFound"), path);
    }

    /// <summary>
    /// Line endings become "\n", so the result always uses "\n". Front matter counts only when the
    /// text starts exactly with "---\n". Example: "---\ntitle: x\n---\n# A" finds the closing at 12
    /// and returns "# A" from index 17. When there is no closing delimiter, the whole text is kept.
    /// </summary>
    public static string StripYamlFrontMatter(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        var normalized = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal))
        {
            return normalized.TrimStart();
        }

        var closing = normalized.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        return closing >= 0 ? normalized[(closing + 5)..].TrimStart() : normalized.TrimStart();
    }

    public static string RenderHtmlDocument(
        string markdown,
        CustomerLanguage language,
        int? navigationStartChar = null)
    {
        // Anchors go in before front matter is stripped because the offset counts from the start
        // of the full text; the offset anchor is clamped to the body start, so stripping leaves it
        // in place.
        var body = Markdown.ToHtml(
            StripYamlFrontMatter(PrepareMarkdownForRendering(markdown, navigationStartChar)),
            HtmlPipeline);
        var culture = language switch
        {
            CustomerLanguage.FR => "fr-CH",
            CustomerLanguage.IT => "it-CH",
            CustomerLanguage.EN => "en-CH",
            _ => "de-CH"
        };

        // The $$ raw string keeps single CSS braces literal and only {{...}} interpolates; the
        // rendered body is inserted as HTML without escaping.
        return $$"""
<!DOCTYPE html>
<html lang="{{culture}}">
<head>
<meta charset="utf-8">
<meta http-equiv="X-UA-Compatible" content="IE=edge">
<meta name="viewport" content="width=device-width, initial-scale=1">
<style>
html { background: #f3f6f9; }
body {
    margin: 0 auto;
    max-width: 1060px;
    padding: 34px 48px 64px;
    background: #ffffff;
    color: #192636;
    font-family: "Segoe UI", Arial, sans-serif;
    font-size: 15px;
    line-height: 1.58;
}
h1, h2, h3, h4, h5, h6 { color: #0c5a88; line-height: 1.25; }
h1 { font-size: 30px; border-bottom: 2px solid #d9e7f0; padding-bottom: 12px; margin-top: 0; }
h2 { font-size: 23px; margin-top: 34px; border-bottom: 1px solid #e4edf3; padding-bottom: 7px; }
h3 { font-size: 18px; margin-top: 27px; }
h4 { font-size: 16px; margin-top: 22px; }
p { margin: 10px 0 14px; }
ul, ol { padding-left: 26px; }
li { margin: 4px 0; }
blockquote {
    margin: 18px 0;
    padding: 12px 16px;
    border-left: 4px solid #2b82b5;
    background: #eef6fb;
}
hr { border: 0; border-top: 1px solid #d9e2e8; margin: 30px 0; }
table { border-collapse: collapse; width: 100%; margin: 18px 0 24px; font-size: 14px; }
th, td { border: 1px solid #ccd8e0; padding: 8px 10px; text-align: left; vertical-align: top; }
th { background: #eaf3f8; color: #14384e; }
tr:nth-child(even) td { background: #f8fafc; }
code { font-family: Consolas, "Courier New", monospace; background: #f0f3f5; padding: 1px 4px; border-radius: 3px; }
pre { background: #17212b; color: #f2f5f7; padding: 14px; overflow: auto; }
pre code { background: transparent; padding: 0; color: inherit; }
a { color: #0b6fa4; }
a[href^="#manual-"] {
    text-decoration: underline;
    text-underline-offset: 2px;
    cursor: pointer;
}
a[href^="#manual-"]:hover, a[href^="#manual-"]:focus {
    color: #084f75;
    background: #eaf4fa;
}
.manual-navigation-target {
    display: block;
    height: 1px;
    margin-top: -10px;
    padding-top: 10px;
}
@media (max-width: 900px) { body { padding: 24px; } }
</style>
</head>
<body>
{{body}}
</body>
</html>
""";
    }

    private static string PrepareMarkdownForRendering(string markdown, int? navigationStartChar)
    {
        // The offset anchor goes in first because chapter anchors added before it would shift the
        // text the caller's offset refers to.
        var prepared = navigationStartChar is null
            ? markdown
            : InsertRagNavigationTarget(markdown, navigationStartChar.Value);
        return AddManualNavigationTargets(prepared);
    }

    private static string InsertRagNavigationTarget(string markdown, int navigationStartChar)
    {
        // The offset is read against this normalized, trimmed text rather than the caller's raw
        // string; empty text gets no anchor.
        var normalized = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        if (normalized.Length == 0)
        {
            return normalized;
        }

        var bodyStart = GetBodyStartAfterFrontMatter(normalized);
        var requested = Math.Clamp(navigationStartChar, bodyStart, normalized.Length);
        // The anchor moves back to the start of the line holding the offset so it never splits a
        // line: in "# A\nabc" an offset of 5 gives insertion point 4, before "abc".
        var insertionPoint = FindSafeLineStart(normalized, requested, bodyStart);
        const string target = "<a id=\"" + NavigationTargetElementId + "\" class=\"manual-navigation-target\"></a>\n";
        return normalized.Insert(insertionPoint, target);
    }

    private static string AddManualNavigationTargets(string markdown) =>
        ManualNavigationHeadingRegex.Replace(markdown, match =>
        {
            var chapter = match.Groups["chapter"].Value;
            var targetId = ManualNavigationTargetsByChapter[chapter];
            // The blank line ends the raw HTML block so Markdig still parses the next line as a
            // heading; for "# 18. ..." the anchor id is "manual-invoices".
            return $"<a id=\"{targetId}\"></a>\n\n{match.Value}";
        });

    /// <summary>
    /// Returns the index of the first non-whitespace character after the closing "\n---\n", or 0
    /// when there is no front matter or it is unclosed; "---\ntitle: x\n---\n# A" gives 17.
    /// </summary>
    private static int GetBodyStartAfterFrontMatter(string normalizedMarkdown)
    {
        if (!normalizedMarkdown.StartsWith("---\n", StringComparison.Ordinal))
        {
            return 0;
        }

        var closing = normalizedMarkdown.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (closing < 0)
        {
            return 0;
        }

        var bodyStart = closing + 5;
        while (bodyStart < normalizedMarkdown.Length && char.IsWhiteSpace(normalizedMarkdown[bodyStart]))
        {
            bodyStart++;
        }

        return bodyStart;
    }

    private static int FindSafeLineStart(string text, int requested, int minimum)
    {
        if (requested <= minimum)
        {
            return minimum;
        }

        // LastIndexOf searches backward from the given index, and Math.Min keeps that index inside
        // the text when the offset equals its length. A break before the minimum, or none (-1),
        // falls back to the minimum.
        var previousLineBreak = text.LastIndexOf('\n', Math.Min(requested - 1, text.Length - 1));
        var safeStart = previousLineBreak < minimum ? minimum : previousLineBreak + 1;
        return Math.Clamp(safeStart, minimum, text.Length);
    }

    internal static string PrepareMarkdownForPdf(string markdown)
    {
        // Only the HTML path adds chapter anchors, so links into them are flattened here.
        var body = StripYamlFrontMatter(markdown);
        // Manual navigation links are reduced to their plain link text.
        return ManualNavigationLinkRegex.Replace(body, "${text}");
    }

    public static void GeneratePdf(string markdown, string outputPath, string footerTitle)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        var body = PrepareMarkdownForPdf(markdown);
        // The footer shows the given title on the left and "current / total" page numbers on the
        // right; the finished document is written to outputPath.
        Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(34);
                page.MarginVertical(30);
                page.DefaultTextStyle(style => style.FontSize(9.5f).FontColor(Colors.Grey.Darken3));
                page.Content().Markdown(body);
                page.Footer().PaddingTop(6).BorderTop(0.5f).BorderColor(Colors.Grey.Lighten3).Row(row =>
                {
                    row.RelativeItem().Text(footerTitle).FontSize(7).FontColor(Colors.Grey.Darken1);
                    row.AutoItem().DefaultTextStyle(style => style.FontSize(7).FontColor(Colors.Grey.Darken1)).Text(text =>
                    {
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
                });
            });
        }).GeneratePdf(outputPath);
    }
}
