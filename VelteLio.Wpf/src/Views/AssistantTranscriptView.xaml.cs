/*
 * Renders an assistant conversation into a WPF FlowDocument by parsing each message's Markdown
 * with Markdig and converting the syntax tree, block by block and inline by inline, into document
 * elements. Render builds a fresh document on every call and wraps each message in a section
 * styled by MessageSection. ToBlock and ToInline recurse into nested containers through
 * AddChildren and AddInlines. Theme colours are attached as resource references rather than fixed
 * brushes. Citation links become hyperlinks that raise ManualCitationRequested with the offset
 * parsed from the link; other links keep only their text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using VelteLio.Wpf.Infrastructure;
using DocBlock = System.Windows.Documents.Block;
using DocInline = System.Windows.Documents.Inline;
using DocList = System.Windows.Documents.List;

namespace VelteLio.Wpf.Views;

/// <summary>
/// One transcript entry. Status entries are progress notes, warnings are highlighted, and the
/// ready entry opens a conversation.
/// </summary>
public sealed record AssistantTranscriptMessage(
    bool IsUser,
    string Markdown,
    bool IsStatus = false,
    bool IsWarning = false,
    string? TechnicalDetailsMarkdown = null,
    bool IsReady = false);

/// <summary>
/// Shows the conversation as a document built from each message's Markdown. A citation link
/// "veltelio-manual://source/{startChar}" raises ManualCitationRequested with that offset.
/// </summary>
public partial class AssistantTranscriptView
{
    private const string CitationPrefix = "veltelio-manual://source/";
    /// <summary>
    /// One shared pipeline serves all messages; with HTML disabled, raw HTML in a message stays
    /// literal text, so the converters below only meet Markdown nodes.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().DisableHtml().Build();
    /// <summary>
    /// WPF takes the first family in this list that is installed.
    /// </summary>
    private static readonly FontFamily CodeFont = new("Consolas, Courier New");

    /// <summary>
    /// Receives the character offset parsed from a citation link's URL.
    /// </summary>
    public event Action<int>? ManualCitationRequested;

    public AssistantTranscriptView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Rebuilds the whole document; an empty conversation shows the title and description.
    /// </summary>
    public void Render(IReadOnlyList<AssistantTranscriptMessage> messages, string title, string description)
    {
        // The document takes the control's own font family and size, so the transcript matches the
        // surrounding interface.
        var document = new FlowDocument { PagePadding = new Thickness(4), FontFamily = FontFamily, FontSize = FontSize };
        // A resource reference rather than a fixed brush lets the text colour follow a theme
        // change without rebuilding the document.
        document.SetResourceReference(FlowDocument.ForegroundProperty, "TextPrimaryBrush");
        // With no messages the loop below adds nothing, so only the title (4 points larger) and
        // the description are shown.
        if (messages.Count == 0)
        {
            document.Blocks.Add(new Paragraph(new Run(title)) { FontSize = FontSize + 4, FontWeight = FontWeights.SemiBold });
            document.Blocks.Add(new Paragraph(new Run(description)));
        }

        foreach (var message in messages)
            document.Blocks.Add(MessageSection(message));
        // Assigning a new document replaces the previous one entirely; nothing is appended
        // incrementally.
        Viewer.Document = document;
        // The newest message is scrolled into view once the document is laid out.
        Dispatcher.BeginInvoke(() => document.Blocks.LastBlock?.BringIntoView(), DispatcherPriority.Loaded);
    }

    private Section MessageSection(AssistantTranscriptMessage message)
    {
        // User questions sit indented on the right, answers and notes on the left.
        var section = new Section
        {
            Margin = new Thickness(message.IsUser ? 48 : 0, 0, message.IsUser ? 0 : 48, 10),
            Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(1),
        };
        // A warning background takes precedence over the user colour; for the border, a warning
        // takes precedence over the ready colour.
        section.SetResourceReference(DocBlock.BackgroundProperty,
            message.IsWarning ? "WarningSubtleBrush" : message.IsUser ? "PrimarySubtleBrush" : "SurfaceSecondaryBrush");
        section.SetResourceReference(DocBlock.BorderBrushProperty,
            message.IsWarning ? "WarningBrush" : message.IsReady ? "SuccessBrush" : "BorderBrush");
        // A status that is also a warning keeps normal text, so the warning stays fully readable.
        if (message.IsStatus && !message.IsWarning)
        {
            section.FontStyle = FontStyles.Italic;
            section.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");
        }

        AddMarkdown(section.Blocks, message.Markdown);
        if (!string.IsNullOrWhiteSpace(message.TechnicalDetailsMarkdown))
        {
            // The details stay hidden until the link below the message shows them.
            var details = new Section { FontSize = FontSize - 1 };
            AddMarkdown(details.Blocks, message.TechnicalDetailsMarkdown);
            var toggle = new Hyperlink(new Run(UiText.T("AssistantTechnicalDetailsShow")));
            toggle.Click += (_, _) =>
            {
                // Whether details currently has a parent is the only toggle state; it is appended
                // after the link paragraph, so it appears below the link.
                var showing = details.Parent is not null;
                if (showing)
                    section.Blocks.Remove(details);
                else
                    section.Blocks.Add(details);
                // After showing, the link offers to hide, and the reverse.
                toggle.Inlines.Clear();
                toggle.Inlines.Add(new Run(UiText.T(showing ? "AssistantTechnicalDetailsShow" : "AssistantTechnicalDetailsHide")));
            };
            section.Blocks.Add(new Paragraph(toggle));
        }

        return section;
    }

    private void AddMarkdown(BlockCollection target, string? markdown)
    {
        // A null text is parsed as empty and yields no blocks.
        foreach (var block in Markdig.Markdown.Parse(markdown ?? string.Empty, Pipeline))
        {
            // Blocks that convert to nothing are skipped rather than added as empty paragraphs.
            if (ToBlock(block) is { } converted)
                target.Add(converted);
        }
    }

    private DocBlock? ToBlock(Markdig.Syntax.Block block)
    {
        switch (block)
        {
            case HeadingBlock heading:
                // Size grows as the level falls: level 1 adds 6, level 2 adds 4, level 3 adds 2,
                // and level 4 or deeper stays at the base size.
                return AddInlines(new Paragraph
                {
                    FontWeight = FontWeights.SemiBold,
                    FontSize = FontSize + Math.Max(0, 4 - heading.Level) * 2,
                }, heading.Inline);
            case ParagraphBlock paragraph:
                return AddInlines(new Paragraph { Margin = new Thickness(0, 2, 0, 6) }, paragraph.Inline);
            case ListBlock list:
                // Ordered lists get decimal markers, all others discs.
                var result = new DocList
                {
                    MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 2, 0, 6),
                    Padding = new Thickness(20, 0, 0, 0),
                };
                // Only list-item children are converted; each item's own blocks are converted
                // recursively.
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var listItem = new ListItem();
                    AddChildren(listItem.Blocks, item);
                    result.ListItems.Add(listItem);
                }
                return result;
            case QuoteBlock quote:
                // A quote is shown as an indented section with a left border only.
                var quoted = new Section { Padding = new Thickness(8, 0, 0, 0), BorderThickness = new Thickness(3, 0, 0, 0) };
                quoted.SetResourceReference(DocBlock.BorderBrushProperty, "BorderStrongBrush");
                AddChildren(quoted.Blocks, quote);
                return quoted;
            case CodeBlock code:
                // Fenced and indented code both derive from CodeBlock; the lines stay together in
                // a single run in the code font.
                return new Paragraph(new Run(code.Lines.ToString())) { FontFamily = CodeFont };
            // This case must follow the list and quote cases, because those are containers too and
            // would otherwise land here as plain sections.
            case ContainerBlock container:
                var section = new Section();
                AddChildren(section.Blocks, container);
                return section;
            // Other leaf blocks keep their raw text; leaf blocks without lines produce nothing.
            case LeafBlock leaf when leaf.Lines.Count > 0:
                return new Paragraph(new Run(leaf.Lines.ToString()));
            default:
                return null;
        }
    }

    private void AddChildren(BlockCollection target, ContainerBlock container)
    {
        foreach (var child in container)
        {
            if (ToBlock(child) is { } converted)
                target.Add(converted);
        }
    }

    private Paragraph AddInlines(Paragraph paragraph, ContainerInline? inlines)
    {
        // A heading or paragraph can have no inlines; the paragraph is then returned empty.
        if (inlines is not null)
            AddInlines(paragraph.Inlines, inlines);
        return paragraph;
    }

    private void AddInlines(InlineCollection target, ContainerInline inlines)
    {
        foreach (var inline in inlines)
            target.Add(ToInline(inline));
    }

    private DocInline ToInline(Markdig.Syntax.Inlines.Inline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                // Content is a slice of the source; ToString yields just that slice's text.
                return new Run(literal.Content.ToString());
            case CodeInline code:
                return new Run(code.Content) { FontFamily = CodeFont };
            case LineBreakInline lineBreak:
                // A soft break becomes a space, so source lines wrapped inside a paragraph flow as
                // one line.
                return lineBreak.IsHard ? new LineBreak() : new Run(" ");
            // NumberStyles.None accepts digits only: ".../source/120" gives 120, while "-5" or "
            // 5" fails and the link falls through to the plain-text case below.
            case LinkInline link when link.Url is { } url
                && url.StartsWith(CitationPrefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(url[CitationPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var startChar):
                var citation = new Hyperlink();
                AddInlines(citation.Inlines, link);
                // Each hyperlink captures its own offset.
                citation.Click += (_, _) => ManualCitationRequested?.Invoke(startChar);
                return citation;
            case EmphasisInline emphasis:
                // Two delimiters, as in **text**, give bold; one, as in *text*, gives italic.
                Span styled = emphasis.DelimiterCount >= 2 ? new Bold() : new Italic();
                AddInlines(styled.Inlines, emphasis);
                return styled;
            // Link and emphasis inlines are containers too, so their cases must come first.
            case ContainerInline container:
                // Other links show their text only.
                var span = new Span();
                AddInlines(span.Inlines, container);
                return span;
            case AutolinkInline autolink:
                // An autolink shows its address as plain, unclickable text.
                return new Run(autolink.Url);
            case HtmlEntityInline entity:
                return new Run(entity.Transcoded.ToString());
            default:
                // Any other inline falls back to its own text form.
                return new Run(inline.ToString());
        }
    }
}
