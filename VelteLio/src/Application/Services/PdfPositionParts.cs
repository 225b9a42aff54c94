/*
 * Breaks long position descriptions into chunks of at most 1200 characters so that each chunk can
 * become its own table row. Expand walks the lines in order and gives each chunk its own part,
 * marking every chunk after the first as a continuation of the same line. SplitDescription chunks
 * by whole text lines and passes only single lines that are too long to the paging splitter.
 */
using System.Text;

namespace VelteLio.Application.Services;

internal static class PdfPositionParts
{
    internal const int MaxDescriptionCharactersPerPart = 1200;

    public static IReadOnlyList<PdfPositionPart<TLine>> Expand<TLine>(
        IEnumerable<TLine> lines,
        Func<TLine, string> description)
    {
        var result = new List<PdfPositionPart<TLine>>();
        foreach (var line in lines)
        {
            // An empty or null description yields no chunks, but the line still gets one
            // non-continuation part that carries the raw value, so every line appears at least
            // once.
            var descriptionParts = SplitDescription(description(line));
            result.Add(new PdfPositionPart<TLine>(
                line,
                descriptionParts.Count == 0 ? description(line) : descriptionParts[0],
                IsContinuation: false));

            for (var index = 1; index < descriptionParts.Count; index++)
            {
                result.Add(new PdfPositionPart<TLine>(
                    line,
                    descriptionParts[index],
                    IsContinuation: true));
            }
        }

        return result;
    }

    internal static IReadOnlyList<string> SplitDescription(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= MaxDescriptionCharactersPerPart)
        {
            return string.IsNullOrEmpty(value) ? [] : [value];
        }

        var result = new List<string>();
        var current = new StringBuilder();
        // CRLF is folded to LF first so that both line-break styles split the same way.
        foreach (var source in value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var segments = source.Length <= MaxDescriptionCharactersPerPart
                ? [source]
                : PdfLayoutPolicy.SplitPlainTextForPaging(source, MaxDescriptionCharactersPerPart, 300);
            foreach (var segment in segments)
            {
                // Chunks are packed greedily, joining segments with a newline while the total
                // stays within the limit. For example, lines of 1000 and 500 characters give
                // 1000+1+500 = 1501, so the 500-character line starts a second chunk.
                if (current.Length > 0 &&
                    current.Length + 1 + segment.Length > MaxDescriptionCharactersPerPart)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }

                if (current.Length > 0)
                {
                    current.Append('\n');
                }

                current.Append(segment);
            }
        }

        if (current.Length > 0)
        {
            result.Add(current.ToString());
        }

        return result;
    }
}
