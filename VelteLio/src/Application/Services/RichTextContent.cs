/*
 * Converts between a stored text value and a list of blocks made of styled runs, and renders those
 * blocks as plain text or HTML. A value holding the marker is parsed as an XML fragment: list,
 * paragraph and break elements become blocks, and inline tags set the bold, italic and underline
 * flags on runs. A value without the marker, or one that fails to parse, becomes one unstyled
 * paragraph per line. Serialize goes the other way. It writes plain lines when no block needs
 * formatting, and otherwise writes marked HTML built by BuildHtml, so the marker decides which
 * path Parse takes later.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VelteLio.Application.Services;

internal sealed record QuoteTermsPdfSemanticBlock(QuoteTermsPdfRole Role, IReadOnlyList<RichTextRun> Runs, string Prefix);

public static class RichTextContent
{
    /// <summary>
    /// The marker is an HTML comment, so it does not show when the fragment is rendered. IsRichText
    /// matches it anywhere in the value with an ordinal comparison.
    /// </summary>
    public const string Marker = "<!--qrf-richtext-v1-->";

    /// <summary>
    /// The regex needs digits, then "." or ")", then at least one whitespace character. For
    /// example, "  12) Fee" matches, but "1.5 kg" does not, because the dot is followed by a digit.
    /// </summary>
    private static readonly Regex NumberedPrefixRegex = new(
        @"^\s*\d+[\.)]\s+",
        RegexOptions.Compiled);

    /// <summary>
    /// Only these names are treated as known at inline level. Among them, only strong/b, em/i and u
    /// change styling. Unknown tags are flattened into their children.
    /// </summary>
    private static readonly HashSet<string> SupportedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p",
        "br",
        "strong",
        "b",
        "em",
        "i",
        "u",
        "ul",
        "ol",
        "li"
    };

    public static bool IsRichText(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && value.Contains(Marker, StringComparison.Ordinal);

    public static IReadOnlyList<RichTextBlock> Parse(string? value)
    {
        // A whitespace-only value without the marker still reaches ParsePlainText and yields
        // paragraphs made of that whitespace.
        if (string.IsNullOrEmpty(value))
            return Array.Empty<RichTextBlock>();

        if (!IsRichText(value))
            return ParsePlainText(value);

        try
        {
            var content = value.Replace(Marker, string.Empty, StringComparison.Ordinal).Trim();
            // Wrapping the content in a root element lets a fragment with several top-level
            // elements parse as one document. This is strict XML, so an unclosed tag or an
            // HTML-only entity throws and falls to the catch block.
            var root = XDocument.Parse("<root>" + content + "</root>", LoadOptions.PreserveWhitespace).Root;
            if (root is null)
                return ParsePlainText(ToPlainTextFallback(value));

            var blocks = new List<RichTextBlock>();
            foreach (var node in root.Nodes())
                ParseBlockNode(node, blocks);

            // Marked content that yields no blocks still returns one empty paragraph, because
            // splitting an empty string gives a single empty line.
            return blocks.Count > 0 ? blocks : ParsePlainText(string.Empty);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Parse", "/_/src/VelteLio.Core/Application/Services/RichTextContent.cs");
            // The fallback strips tags and decodes entities, so the text is kept as plain lines
            // even when the markup is broken.
            return ParsePlainText(ToPlainTextFallback(value));
        }
    }

    public static string ToPlainText(string? value)
    {
        var blocks = Parse(value);
        if (blocks.Count == 0)
            return string.Empty;

        var lines = new List<string>(blocks.Count);
        // The counter restarts at 1 after any non-numbered block. Numbered, Numbered, Paragraph,
        // Numbered gives "1.", "2.", the text, then "1.".
        var numberedIndex = 1;
        foreach (var block in blocks)
        {
            var text = string.Concat(block.Runs.Select(x => x.Text));
            lines.Add(block.Kind switch
            {
                RichTextBlockKind.Bullet => "• " + text,
                RichTextBlockKind.Numbered => $"{numberedIndex++}. {text}",
                _ => text
            });

            if (block.Kind != RichTextBlockKind.Numbered)
                numberedIndex = 1;
        }

        // TrimEnd drops trailing blank lines and spaces from the final block.
        return string.Join(Environment.NewLine, lines).TrimEnd();
    }

    public static string ToHtmlFragment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        if (IsRichText(value))
            return BuildHtml(Parse(value), includeMarker: false);

        // Unmarked text is HTML-encoded line by line, and each line is wrapped in its own
        // paragraph, so an empty line gives "<p></p>".
        return string.Join(
            string.Empty,
            NormalizeLineEndings(value)
                .Split('\n')
                .Select(line => "<p>" + System.Net.WebUtility.HtmlEncode(line) + "</p>"));
    }

    public static string Serialize(IEnumerable<RichTextBlock> blocks)
    {
        var list = blocks.ToList();
        if (list.Count == 0)
            return string.Empty;

        // Plain output is chosen only when every block is a paragraph and no run carries a style
        // flag.
        var markupRequired = list.Any(block =>
            block.Kind != RichTextBlockKind.Paragraph
            || block.Runs.Any(run => run.Bold || run.Italic || run.Underline));

        if (!markupRequired)
        {
            return string.Join(Environment.NewLine, list.Select(block => string.Concat(block.Runs.Select(run => run.Text)))).TrimEnd();
        }

        return BuildHtml(list, includeMarker: true);
    }

    public static bool IsNumberedLine(string line)
        => NumberedPrefixRegex.IsMatch(line);

    /// <summary>
    /// The pattern is anchored at the start, so at most one prefix is removed.
    /// </summary>
    public static string RemoveNumberedPrefix(string line)
        => NumberedPrefixRegex.Replace(line, string.Empty, 1);

    private static IReadOnlyList<RichTextBlock> ParsePlainText(string value)
        => NormalizeLineEndings(value)
            .Split('\n')
            .Select(line => new RichTextBlock(
                RichTextBlockKind.Paragraph,
                [new RichTextRun(line, false, false, false)]))
            .ToList();

    /// <summary>
    /// At block level, only text nodes that are not whitespace-only become paragraphs, so
    /// whitespace between elements is dropped.
    /// </summary>
    private static void ParseBlockNode(XNode node, ICollection<RichTextBlock> blocks)
    {
        if (node is XText textNode)
        {
            if (!string.IsNullOrWhiteSpace(textNode.Value))
                blocks.Add(new RichTextBlock(RichTextBlockKind.Paragraph, [new RichTextRun(textNode.Value, false, false, false)]));
            return;
        }

        if (node is not XElement element)
            return;

        switch (element.Name.LocalName.ToLowerInvariant())
        {
            case "p":
                blocks.Add(new RichTextBlock(RichTextBlockKind.Paragraph, ParseRuns(element)));
                break;

            case "br":
                blocks.Add(new RichTextBlock(RichTextBlockKind.Paragraph, Array.Empty<RichTextRun>()));
                break;

            // Only li children are read, and any other child of a list is ignored.
            case "ul":
                foreach (var li in element.Elements().Where(x => x.Name.LocalName.Equals("li", StringComparison.OrdinalIgnoreCase)))
                    blocks.Add(new RichTextBlock(RichTextBlockKind.Bullet, ParseRuns(li)));
                break;

            case "ol":
                foreach (var li in element.Elements().Where(x => x.Name.LocalName.Equals("li", StringComparison.OrdinalIgnoreCase)))
                    blocks.Add(new RichTextBlock(RichTextBlockKind.Numbered, ParseRuns(li)));
                break;

            case "li":
                blocks.Add(new RichTextBlock(RichTextBlockKind.Paragraph, ParseRuns(element)));
                break;

            // Other elements are walked as blocks without applying styling. A top-level
            // <strong>x</strong> therefore becomes an unstyled paragraph "x".
            default:
                foreach (var child in element.Nodes())
                    ParseBlockNode(child, blocks);
                break;
        }
    }

    private static IReadOnlyList<RichTextRun> ParseRuns(XElement element)
    {
        var nodes = element.Nodes().ToList();
        // A block holding only a break element is read as empty. This matches the "<p><br /></p>"
        // that BuildHtml writes for an empty paragraph, so empty lines survive a round trip.
        if (nodes.Count == 1 && nodes[0] is XElement { Name.LocalName: var localName }
            && localName.Equals("br", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<RichTextRun>();
        }

        var runs = new List<RichTextRun>();
        foreach (var node in nodes)
            ParseInlineNode(node, runs, false, false, false);

        return MergeAdjacentRuns(runs);
    }

    private static void ParseInlineNode(XNode node, ICollection<RichTextRun> runs, bool bold, bool italic, bool underline)
    {
        if (node is XText textNode)
        {
            // Inside a block, whitespace text is kept as a run, unlike at block level.
            if (textNode.Value.Length > 0)
                runs.Add(new RichTextRun(textNode.Value, bold, italic, underline));
            return;
        }

        if (node is not XElement element)
            return;

        var name = element.Name.LocalName.ToLowerInvariant();
        if (!SupportedTags.Contains(name))
        {
            foreach (var child in element.Nodes())
                ParseInlineNode(child, runs, bold, italic, underline);
            return;
        }

        // An inline break becomes a newline run that keeps the surrounding style. AppendRuns turns
        // it back into a break tag.
        if (name == "br")
        {
            runs.Add(new RichTextRun(Environment.NewLine, bold, italic, underline));
            return;
        }

        // The flags only accumulate down the tree, so nested tags combine. For example,
        // <b><i>x</i></b> gives a run that is both bold and italic.
        var nextBold = bold || name is "strong" or "b";
        var nextItalic = italic || name is "em" or "i";
        var nextUnderline = underline || name == "u";
        foreach (var child in element.Nodes())
            ParseInlineNode(child, runs, nextBold, nextItalic, nextUnderline);
    }

    private static IReadOnlyList<RichTextRun> MergeAdjacentRuns(IEnumerable<RichTextRun> runs)
    {
        var merged = new List<RichTextRun>();
        foreach (var run in runs)
        {
            if (merged.Count > 0)
            {
                var last = merged[^1];
                // Runs with identical flags are joined, so bold "a" followed by bold "b" becomes a
                // single bold "ab".
                if (last.Bold == run.Bold && last.Italic == run.Italic && last.Underline == run.Underline)
                {
                    merged[^1] = last with { Text = last.Text + run.Text };
                    continue;
                }
            }

            merged.Add(run);
        }

        return merged;
    }

    private static void AppendRuns(System.Text.StringBuilder html, IEnumerable<RichTextRun> runs)
    {
        foreach (var run in runs)
        {
            // Text is encoded before newlines become break tags, so the tags themselves are not
            // escaped.
            var text = System.Net.WebUtility.HtmlEncode(run.Text)
                .Replace("\r\n", "<br />", StringComparison.Ordinal)
                .Replace("\n", "<br />", StringComparison.Ordinal);

            // The wrapping order puts underline innermost and bold outermost, so a run with all
            // three flags gives <strong><em><u>x</u></em></strong>.
            if (run.Underline)
                text = "<u>" + text + "</u>";
            if (run.Italic)
                text = "<em>" + text + "</em>";
            if (run.Bold)
                text = "<strong>" + text + "</strong>";

            html.Append(text);
        }
    }

    private static string BuildHtml(IReadOnlyList<RichTextBlock> blocks, bool includeMarker)
    {
        var html = new System.Text.StringBuilder(includeMarker ? Marker : string.Empty);
        var index = 0;
        while (index < blocks.Count)
        {
            var block = blocks[index];
            if (block.Kind == RichTextBlockKind.Bullet || block.Kind == RichTextBlockKind.Numbered)
            {
                var tag = block.Kind == RichTextBlockKind.Bullet ? "ul" : "ol";
                html.Append('<').Append(tag).Append('>');
                // Consecutive blocks of the same list kind share one list element. A bullet block
                // followed by a numbered block produces a separate ul and ol.
                while (index < blocks.Count && blocks[index].Kind == block.Kind)
                {
                    html.Append("<li>");
                    AppendRuns(html, blocks[index].Runs);
                    html.Append("</li>");
                    index++;
                }

                html.Append("</").Append(tag).Append('>');
                continue;
            }

            html.Append("<p>");
            // An empty paragraph is written as a break, which ParseRuns reads back as an empty
            // block.
            if (block.Runs.Count == 0 || block.Runs.All(run => string.IsNullOrEmpty(run.Text)))
                html.Append("<br />");
            else
                AppendRuns(html, block.Runs);
            html.Append("</p>");
            index++;
        }

        return html.ToString();
    }

    private static string ToPlainTextFallback(string value)
    {
        var withoutMarker = value.Replace(Marker, string.Empty, StringComparison.Ordinal);
        // Everything between angle brackets is removed, then entities are decoded, so "&amp;"
        // becomes "&".
        return System.Net.WebUtility.HtmlDecode(Regex.Replace(withoutMarker, "<[^>]+>", string.Empty));
    }

    /// <summary>
    /// CRLF is replaced first so that it becomes one newline rather than two, and only then is a
    /// lone CR converted.
    /// </summary>
    private static string NormalizeLineEndings(string value)
        => value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
}

/// <summary>
/// A stretch of text carrying one combination of style flags.
/// </summary>
public sealed record RichTextRun(string Text, bool Bold, bool Italic, bool Underline);

/// <summary>
/// One paragraph, bullet item or numbered item, holding its runs in order.
/// </summary>
public sealed record RichTextBlock(RichTextBlockKind Kind, IReadOnlyList<RichTextRun> Runs);
