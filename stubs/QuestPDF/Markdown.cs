// Stand-in for QuestPDF.Markdown: markdown becomes a column of headings, list items, table rows and
// paragraphs as plain text; links keep their text, emphasis marks and HTML tags are dropped.
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Markdown;

public static class MarkdownExtensions
{
    public static void Markdown(this IContainer container, string markdown) => container.Column(column =>
    {
        column.Spacing(4);
        foreach (var (level, text) in Blocks(markdown))
        {
            var span = column.Item().Text(text);
            if (level > 0) span.Bold().FontSize(Math.Max(10, 17 - 2 * level));
        }
    });

    private static List<(int Level, string Text)> Blocks(string markdown)
    {
        var blocks = new List<(int, string)>();
        var paragraph = new List<string>();
        var fenced = false;

        void Add(int level, string text)
        {
            if (paragraph.Count > 0) blocks.Add((0, string.Join(' ', paragraph)));
            paragraph.Clear();
            if (!string.IsNullOrWhiteSpace(text)) blocks.Add((level, text.Trim()));
        }

        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            Match match;
            if (line.StartsWith("```")) { fenced = !fenced; Add(0, ""); }
            else if (fenced) Add(0, raw);
            else if ((match = Regex.Match(line, @"^(#{1,6})\s+(.*)$")).Success) Add(match.Groups[1].Length, Inline(match.Groups[2].Value));
            else if (line.Length == 0 || Regex.IsMatch(line, @"^(\|?\s*:?-{3,}.*|\*{3,}|_{3,})$")) Add(0, "");
            else if ((match = Regex.Match(line, @"^([-*+]|\d+[.)])\s+(.*)$")).Success)
                Add(0, (char.IsDigit(match.Groups[1].Value[0]) ? match.Groups[1].Value : "•") + " " + Inline(match.Groups[2].Value));
            else if (line.StartsWith('|')) Add(0, string.Join("   ", line.Trim('|').Split('|').Select(cell => Inline(cell.Trim()))));
            else paragraph.Add(Inline(line.TrimStart('>', ' ')));
        }

        Add(0, "");
        return blocks;
    }

    private static string Inline(string text) => Regex.Replace(Regex.Replace(Regex.Replace(text, "<[^>]+>", ""),
        @"!?\[([^\]]*)\]\([^)]*\)", "$1"), @"\*\*|__|\*|`", "");
}
