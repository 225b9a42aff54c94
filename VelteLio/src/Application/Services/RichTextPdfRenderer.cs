/*
 * Parses rich text into blocks and lays them out in a QuestPDF column, adding one item per chunk.
 * Each block's runs are first cut into chunks whose length depends on the font size, so ShowEntire
 * can keep each chunk on one page while a long block still flows across pages. Tokenize splits the
 * runs into words, each with its trailing whitespace. FindSplitPosition picks cut points,
 * AppendRun merges neighbouring runs that share a style, and FinalizeChunk drops chunks that hold
 * only whitespace. RenderRuns then emits the styled spans.
 */
using System.Linq;
using System.Collections.Generic;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace VelteLio.Application.Services;

internal static class RichTextPdfRenderer
{
    /// <summary>
    /// This is the chunk limit at 8 points, and it scales inversely with the font size.
    /// </summary>
    private const int PreferredChunkCharactersAtEightPoints = 320;

    public static void Render(
        IContainer container,
        string? value,
        float fontSize,
        string fontColor)
    {
        var blocks = RichTextContent.Parse(value);
        if (blocks.Count == 0)
        {
            return;
        }

        container.Column(
            column =>
            {
                // The counter carries across consecutive numbered blocks, and any other block kind
                // resets it. For example, the kinds numbered, numbered, paragraph, numbered are
                // numbered 1, 2, then 1 again.
                var globalListNumber = 1;
                for (var blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
                {
                    var block = blocks[blockIndex];
                    var chunks = SplitRunsForPaging(block.Runs, fontSize);

                    for (var chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
                    {
                        var item = column.Item();
                        // Spacing goes only above the first chunk of every block after the first,
                        // so a block's continuation chunks sit flush against each other.
                        if (blockIndex > 0 && chunkIndex == 0)
                        {
                            item = item.PaddingTop(2);
                        }

                        // ShowEntire keeps a chunk unsplit, so a chunk that does not fit the
                        // remaining space moves whole to the next page.
                        item = item.ShowEntire();

                        if (block.Kind == RichTextBlockKind.Paragraph)
                        {
                            RenderRuns(item, chunks[chunkIndex], fontSize, fontColor);
                        }
                        else
                        {
                            // Only the first chunk shows the bullet or number. Continuation chunks
                            // still get an empty prefix cell of the same width, so their text
                            // stays aligned with the first line.
                            var prefix = chunkIndex == 0
                                ? block.Kind == RichTextBlockKind.Bullet ? "•" : $"{globalListNumber}."
                                : string.Empty;
                            item.Row(
                                row =>
                                {
                                    row.ConstantItem(block.Kind == RichTextBlockKind.Bullet ? 12 : 22)
                                        .Text(prefix)
                                        .FontSize(fontSize)
                                        .FontColor(fontColor);

                                    row.RelativeItem()
                                        .Element(content => RenderRuns(content, chunks[chunkIndex], fontSize, fontColor));
                                });
                        }
                    }

                    if (block.Kind == RichTextBlockKind.Numbered)
                    {
                        globalListNumber++;
                    }
                    else
                    {
                        globalListNumber = 1;
                    }
                }
            });
    }

    /// <summary>
    /// An empty run list yields one empty chunk, so the caller still emits one item for the block.
    /// Runs that hold only whitespace yield no chunks, and the block then renders nothing.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<RichTextRun>> SplitRunsForPaging(
        IReadOnlyList<RichTextRun> runs,
        float fontSize)
    {
        if (runs.Count == 0)
        {
            return [Array.Empty<RichTextRun>()];
        }

        var effectiveFontSize = fontSize <= 0 ? 8f : fontSize;
        // For example, font size 8 gives 320, font size 10 gives 256, and font size 16 gives 160,
        // which is raised to the floor of 180. A size of zero or less is treated as 8.
        var maximumLength = Math.Max(
            180,
            (int)MathF.Round(PreferredChunkCharactersAtEightPoints * 8f / effectiveFontSize));

        // A tail that is shorter than a third of the ordinary chunk can be folded back into
        // the previous chunk even if that makes the chunk slightly longer, because that one
        // small fragment does not have to live alone on the next page.
        var mergeThreshold = Math.Max(80, maximumLength / 3);
        var chunks = new List<List<RichTextRun>>();
        var currentChunk = new List<RichTextRun>();
        var currentLength = 0;

        foreach (var token in Tokenize(runs))
        {
            var remaining = token.Text;
            while (remaining.Length > 0)
            {
                // This branch handles a token that overflows a non-empty chunk. Because tokens end
                // in whitespace, a cut point that is usable here falls inside that trailing
                // whitespace. Otherwise the word is left whole and moves to the next chunk.
                if (currentLength > 0 && currentLength + remaining.Length > maximumLength)
                {
                    var availableLength = maximumLength - currentLength;
                    var splitIndex = FindSplitPosition(remaining, availableLength);
                    if (splitIndex > 0 && char.IsWhiteSpace(remaining[splitIndex - 1]))
                    {
                        AppendRun(currentChunk, token with { Text = remaining[..splitIndex] });
                        remaining = remaining[splitIndex..];
                    }

                    FinalizeChunk(chunks, currentChunk);
                    currentChunk = [];
                    currentLength = 0;
                    // The leftover text is checked again, now against the fresh empty chunk.
                    continue;
                }

                // Only a single token longer than a whole chunk reaches this point, such as a long
                // unbroken string. It is cut at a whitespace in the upper half of the limit if
                // there is one, otherwise hard at maximumLength.
                if (remaining.Length > maximumLength)
                {
                    var splitIndex = FindSplitPosition(remaining, maximumLength);
                    if (splitIndex <= 0)
                    {
                        splitIndex = maximumLength;
                    }

                    AppendRun(currentChunk, token with { Text = remaining[..splitIndex] });
                    remaining = remaining[splitIndex..];
                    FinalizeChunk(chunks, currentChunk);
                    currentChunk = [];
                    currentLength = 0;
                    continue;
                }

                AppendRun(currentChunk, token with { Text = remaining });
                currentLength += remaining.Length;
                remaining = string.Empty;
            }

            // The length is recomputed from the chunk's runs, so the next token's fit check uses
            // the chunk's actual text length.
            currentLength = currentChunk.Sum(run => run.Text.Length);
        }

        FinalizeChunk(chunks, currentChunk);

        // Example: with a limit of 320 the threshold is 106, so a 50-character tail joins the
        // previous chunk, which may then hold up to 370 characters.
        if (chunks.Count > 1)
        {
            var lastIndex = chunks.Count - 1;
            var lastChunk = chunks[lastIndex];
            var lastChunkLength = lastChunk.Sum(run => run.Text.Length);
            if (lastChunkLength < mergeThreshold)
            {
                var previousIndex = lastIndex - 1;
                var previousChunk = chunks[previousIndex];
                chunks.RemoveAt(lastIndex);
                foreach (var run in lastChunk)
                {
                    AppendRun(previousChunk, run);
                }
            }
        }

        return chunks;
    }

    /// <summary>
    /// Yields each word together with the whitespace that follows it, keeping the run's style, and
    /// skips empty runs. For example, "ab  cd" gives "ab  " and "cd", and leading whitespace in "
    /// ab" comes out as its own token " ".
    /// </summary>
    private static IEnumerable<RichTextRun> Tokenize(IReadOnlyList<RichTextRun> runs)
    {
        foreach (var run in runs)
        {
            if (string.IsNullOrEmpty(run.Text))
            {
                continue;
            }

            var start = 0;
            for (var index = 0; index < run.Text.Length; index++)
            {
                if (!char.IsWhiteSpace(run.Text[index]))
                {
                    continue;
                }

                var tokenEnd = index + 1;
                while (tokenEnd < run.Text.Length && char.IsWhiteSpace(run.Text[tokenEnd]))
                {
                    tokenEnd++;
                }

                yield return run with { Text = run.Text[start..tokenEnd] };
                start = tokenEnd;
                // This moves the loop so that its increment lands on tokenEnd, where the next word
                // starts.
                index = tokenEnd - 1;
            }

            if (start < run.Text.Length)
            {
                yield return run with { Text = run.Text[start..] };
            }
        }
    }

    /// <summary>
    /// Returns an index just after a whitespace character, at or below maximumLength. A value that
    /// already fits returns its own length, and a limit of zero or less returns 0.
    /// </summary>
    private static int FindSplitPosition(string value, int maximumLength)
    {
        if (maximumLength <= 0)
        {
            return 0;
        }

        if (value.Length <= maximumLength)
        {
            return value.Length;
        }

        // The backward search stops at half the limit. With a limit of 10, it checks indices 10
        // down to 5 and falls back to a hard cut at 10.
        var minimumBreak = Math.Max(1, maximumLength / 2);
        for (var index = maximumLength; index >= minimumBreak; index--)
        {
            if (char.IsWhiteSpace(value[index - 1]))
            {
                return index;
            }
        }

        return maximumLength;
    }

    private static void FinalizeChunk(
        List<List<RichTextRun>> chunks,
        List<RichTextRun> chunk)
    {
        if (chunk.Any(run => !string.IsNullOrWhiteSpace(run.Text)))
        {
            chunks.Add(chunk);
        }
    }

    /// <summary>
    /// Mutates target in place. Empty text is ignored, and text in the same style as the last run
    /// is appended to that run instead of adding a new one, which rejoins the tokens Tokenize
    /// produced.
    /// </summary>
    private static void AppendRun(List<RichTextRun> target, RichTextRun run)
    {
        if (run.Text.Length == 0)
        {
            return;
        }

        if (target.Count > 0)
        {
            var lastIndex = target.Count - 1;
            var last = target[lastIndex];
            if (SameStyle(last, run))
            {
                target[lastIndex] = last with { Text = last.Text + run.Text };
                return;
            }
        }

        target.Add(run);
    }

    /// <summary>
    /// Only bold, italic and underline are compared. A merged run keeps every other property of the
    /// earlier run, since it is copied with only Text replaced.
    /// </summary>
    private static bool SameStyle(RichTextRun left, RichTextRun right)
    {
        return left.Bold == right.Bold
            && left.Italic == right.Italic
            && left.Underline == right.Underline;
    }

    /// <summary>
    /// The default style fixes the size and colour, sets word and letter spacing to zero, and
    /// applies a line height only when one is given. forceBold makes every span bold, whatever the
    /// run's own flag.
    /// </summary>
    internal static void RenderRuns(
        IContainer container,
        IReadOnlyList<RichTextRun> runs,
        float fontSize,
        string fontColor,
        float? lineHeight = null,
        bool forceBold = false)
    {
        container.Text(text =>
        {
            text.DefaultTextStyle(style => lineHeight is { } lineHeightValue
                ? style
                    .FontSize(fontSize)
                    .FontColor(fontColor)
                    .WordSpacing(0)
                    .LetterSpacing(0)
                    .LineHeight(lineHeightValue)
                : style
                    .FontSize(fontSize)
                    .FontColor(fontColor)
                    .WordSpacing(0)
                    .LetterSpacing(0));

            if (runs.Count == 0)
            {
                // An empty run list still emits one span, a single space, so the text element is
                // never empty.
                text.Span(" ");
                return;
            }

            foreach (var run in CoalesceAdjacentRuns(runs))
            {
                var span = text.Span(run.Text);
                if (forceBold || run.Bold)
                {
                    span.Bold();
                }

                if (run.Italic)
                {
                    span.Italic();
                }

                if (run.Underline)
                {
                    span.Underline();
                }
            }
        });
    }

    /// <summary>
    /// A list with fewer than two runs is returned as given. Otherwise a new list is built in which
    /// neighbours of the same style are merged.
    /// </summary>
    private static IReadOnlyList<RichTextRun> CoalesceAdjacentRuns(IReadOnlyList<RichTextRun> runs)
    {
        if (runs.Count < 2)
        {
            return runs;
        }

        var coalesced = new List<RichTextRun>(runs.Count);
        foreach (var run in runs)
        {
            AppendRun(coalesced, run);
        }

        return coalesced;
    }
}
