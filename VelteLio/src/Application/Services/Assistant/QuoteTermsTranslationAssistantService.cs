/*
 * Produces French, Italian and English versions of German rich-text terms. The German content is
 * parsed into blocks, and each block's runs are cut into fragments of bounded size. Every fragment
 * is sent once per language to the assistant's rich-text translation, and the translated runs are
 * gathered back under their original block index and kind. Fragments are built once and reused for
 * all languages, and the result is written to a copy, not to the input.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Percent covers all languages together: with 4 fragments TotalChunks is 12, and after 5
/// translations it reports 41.
/// </summary>
internal readonly record struct QuoteTermsTranslationProgress(CustomerLanguage Language, int CompletedChunks, int TotalChunks, int Percent);

internal sealed class QuoteTermsTranslationAssistantService
{
    internal const int MaximumCharactersPerRequest = 2200;
    /// <summary>
    /// German is the source, so it is absent here, and SetContent's default branch is not reached
    /// from this service.
    /// </summary>
    private static readonly CustomerLanguage[] Targets = [CustomerLanguage.FR, CustomerLanguage.IT, CustomerLanguage.EN];

    /// <summary>Translates every rich-text block of the German terms into French, Italian, and English, fragment by fragment, keeping the formatting runs returned by the translation.</summary>
    internal async Task<QuoteTerms> TranslateAllFromGermanAsync(
        QuoteTerms source,
        IProgress<QuoteTermsTranslationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        AssistantModelFiles.ThrowIfInactive();
        var sourceBlocks = RichTextContent.Parse(source.ContentDe);
        var fragments = BuildFragments(sourceBlocks, MaximumCharactersPerRequest);
        if (fragments.Count == 0)
        {
            // With no translatable text no requests are made, and the existing translations stay
            // as they were.
            return Clone(source);
        }

        var service = new AssistantRichTextService();
        var totalChunks = fragments.Count * Targets.Length;
        var completed = 0;
        var result = Clone(source);

        foreach (var language in Targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var translatedBlocks = sourceBlocks.Select(block => new RichTextBlock(block.Kind, Array.Empty<RichTextRun>())).ToArray();
            // Collects each source block's translated runs in fragment order; blocks with only
            // whitespace get no fragment and end up empty.
            var translatedRuns = Enumerable.Range(0, sourceBlocks.Count).Select(_ => new List<RichTextRun>()).ToArray();
            foreach (var fragment in fragments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fragmentSource = RichTextContent.Serialize([new RichTextBlock(fragment.Kind, fragment.Runs)]);
                var translated = RichTextContent.Parse(await service.TranslateAsync(fragmentSource, language, cancellationToken).ConfigureAwait(false));
                // An empty parse falls back to the untranslated German runs; otherwise the runs of
                // all returned blocks are flattened, which drops any extra block breaks from the
                // translator.
                var translatedRunsForFragment = translated.Count == 0 ? fragment.Runs : translated.SelectMany(block => block.Runs).ToArray();
                // Because runs with equal formatting are merged, the seam between two fragments of
                // one block leaves no extra run.
                AppendRuns(translatedRuns[fragment.BlockIndex], translatedRunsForFragment);
                completed++;
                progress?.Report(new QuoteTermsTranslationProgress(language, completed, totalChunks, completed * 100 / totalChunks));
            }

            for (var index = 0; index < sourceBlocks.Count; index++)
            {
                translatedBlocks[index] = new RichTextBlock(sourceBlocks[index].Kind, translatedRuns[index]);
            }
            var serialized = RichTextContent.Serialize(translatedBlocks);
            SetContent(result, language, serialized);
        }

        return result;
    }

    internal static IReadOnlyList<QuoteTermsTranslationFragment> BuildFragments(IReadOnlyList<RichTextBlock> blocks, int maximumCharacters)
    {
        // At a fresh chunk this keeps the word-break search window of FindSplitPosition at least
        // 200 characters wide.
        if (maximumCharacters < 400)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
        }

        var fragments = new List<QuoteTermsTranslationFragment>();
        for (var blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
        {
            var block = blocks[blockIndex];
            foreach (var runs in SplitRuns(block.Runs, maximumCharacters))
            {
                if (runs.Any(run => !string.IsNullOrWhiteSpace(run.Text)))
                {
                    fragments.Add(new QuoteTermsTranslationFragment(blockIndex, block.Kind, runs));
                }
            }
        }
        return fragments;
    }

    /// <summary>
    /// Packs runs greedily into chunks of at most maximumCharacters and prefers to cut a long run
    /// after whitespace. Example with maximum 400: a chunk already holds 300 characters and the
    /// next run is 250 characters with no space. No whitespace lies in positions 50 to 100, so the
    /// chunk is closed and the whole run goes into a fresh one.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<RichTextRun>> SplitRuns(IReadOnlyList<RichTextRun> runs, int maximumCharacters)
    {
        var chunks = new List<IReadOnlyList<RichTextRun>>();
        var current = new List<RichTextRun>();
        var currentLength = 0;
        foreach (var run in runs)
        {
            var value = run.Text ?? string.Empty;
            while (value.Length > 0)
            {
                var remainingSpace = maximumCharacters - currentLength;
                if (remainingSpace <= 0)
                {
                    Finalize(chunks, current);
                    current = [];
                    currentLength = 0;
                    remainingSpace = maximumCharacters;
                }
                if (value.Length <= remainingSpace)
                {
                    AppendRun(current, run with { Text = value });
                    currentLength += value.Length;
                    value = string.Empty;
                }
                else
                {
                    var split = FindSplitPosition(value, remainingSpace);
                    // No word break fits in the rest of a nonempty chunk, so that chunk is closed
                    // and the same text is retried with the full bound.
                    if (split <= 0 && currentLength > 0)
                    {
                        Finalize(chunks, current);
                        current = [];
                        currentLength = 0;
                        continue;
                    }
                    if (split <= 0)
                    {
                        // A fresh chunk still found no whitespace, so the text is cut hard at the
                        // bound.
                        split = Math.Min(maximumCharacters, value.Length);
                    }
                    AppendRun(current, run with { Text = value[..split] });
                    currentLength += split;
                    value = value[split..];
                    Finalize(chunks, current);
                    current = [];
                    currentLength = 0;
                }
            }
        }
        Finalize(chunks, current);
        return chunks;
    }

    /// <summary>
    /// Returns the position just after the last whitespace within the first maximumLength
    /// characters, checking only down to half that length, and returns 0 if none is found. For 2200
    /// it checks 2200 down to 1100, and the whitespace ends the first piece.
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

        for (var index = maximumLength; index >= Math.Max(1, maximumLength / 2); index--)
        {
            if (char.IsWhiteSpace(value[index - 1]))
            {
                return index;
            }
        }

        return 0;
    }

    private static void Finalize(List<IReadOnlyList<RichTextRun>> chunks, List<RichTextRun> current)
    {
        if (current.Count > 0)
        {
            chunks.Add(current.ToArray());
        }
    }

    private static void AppendRuns(List<RichTextRun> target, IEnumerable<RichTextRun> source)
    {
        foreach (var run in source)
        {
            AppendRun(target, run);
        }
    }


    /// <summary>
    /// Drops empty runs and joins a run onto the last one when bold, italic and underline all
    /// match.
    /// </summary>
    private static void AppendRun(List<RichTextRun> target, RichTextRun run)
    {
        if (run.Text.Length == 0)
        {
            return;
        }
        if (target.Count > 0)
        {
            var previous = target[^1];
            if (previous.Bold == run.Bold && previous.Italic == run.Italic && previous.Underline == run.Underline)
            {
                target[^1] = previous with { Text = previous.Text + run.Text };
                return;
            }
        }
        target.Add(run);
    }

    private static QuoteTerms Clone(QuoteTerms value) => new()
    {
        Id = value.Id,
        ContentDe = value.ContentDe,
        ContentFr = value.ContentFr,
        ContentIt = value.ContentIt,
        ContentEn = value.ContentEn,
        IncludeInQuotePdf = value.IncludeInQuotePdf,
        UpdatedAt = value.UpdatedAt
    };

    private static void SetContent(QuoteTerms terms, CustomerLanguage language, string value)
    {
        switch (language)
        {
            case CustomerLanguage.FR: terms.ContentFr = value; break;
            case CustomerLanguage.IT: terms.ContentIt = value; break;
            case CustomerLanguage.EN: terms.ContentEn = value; break;
            default: terms.ContentDe = value; break;
        }
    }
}

/// <summary>
/// BlockIndex is how a fragment's translated runs find their source block again.
/// </summary>
internal sealed record QuoteTermsTranslationFragment(int BlockIndex, RichTextBlockKind Kind, IReadOnlyList<RichTextRun> Runs);
