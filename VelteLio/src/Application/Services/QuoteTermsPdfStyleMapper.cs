/*
 * Turns stored rich-text quote terms into PDF blocks, each with a role and a prefix. Bullets get
 * "•" and numbered blocks get their own running number. Headings are detected by IsClauseHeading.
 * The number counts consecutive numbered blocks and restarts at 1 after any non-numbered block,
 * even an empty one. Empty numbered blocks are dropped without breaking the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelteLio.Application.Services;

// Uses the presentation-formatting capability already published by the rich-text
// infrastructure: sequential numbered lines and short all-bold lines are visual clause headings.
internal static class QuoteTermsPdfStyleMapper
{
    /// <summary>
    /// Text longer than this is treated as body, even when it is bold.
    /// </summary>
    private const int MaximumAutomaticHeadingLength = 110;
    /// <summary>
    /// Matches an optional §, then a number written as "3.", "3)" or "2.1", then a space and a
    /// word. "2.1 Payment" matches; "2 Payment" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NumberedHeadingRegex = new(
        @"^\s*(?:§\s*)?(?:(?:\d+\.)|(?:\d+\))|(?:\d+(?:\.\d+)+))\s+\S+",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    internal static IReadOnlyList<QuoteTermsPdfSemanticBlock> Map(string? value)
    {
        var result = new List<QuoteTermsPdfSemanticBlock>();
        var ordinal = 1;
        foreach (var block in RichTextContent.Parse(value))
        {
            // The trimmed concatenated text is used only to test emptiness and headings. The runs
            // themselves go to the block unchanged, so formatting is kept.
            var plainText = string.Concat(block.Runs.Select(run => run.Text)).Trim();
            if (string.IsNullOrWhiteSpace(plainText))
            {
                if (block.Kind != RichTextBlockKind.Numbered)
                {
                    ordinal = 1;
                }

                continue;
            }

            var role = block.Kind == RichTextBlockKind.Bullet
                ? QuoteTermsPdfRole.Bullet
                : block.Kind == RichTextBlockKind.Numbered
                    ? IsClauseHeading(block, plainText) ? QuoteTermsPdfRole.ClauseHeading : QuoteTermsPdfRole.Numbered
                    : IsClauseHeading(block, plainText) ? QuoteTermsPdfRole.ClauseHeading : QuoteTermsPdfRole.Paragraph;
            // The prefix uses the computed ordinal, not any number typed in the text.
            var prefix = block.Kind == RichTextBlockKind.Bullet
                ? "•"
                : block.Kind == RichTextBlockKind.Numbered ? $"{ordinal}." : string.Empty;
            result.Add(new QuoteTermsPdfSemanticBlock(role, block.Runs, prefix));
            if (block.Kind == RichTextBlockKind.Numbered)
            {
                ordinal++;
            }
            else
            {
                ordinal = 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Bullets are never headings. Empty text, text over 110 characters and text with a line break
    /// are never headings either. A numbered block whose text starts with its own clause number is
    /// a heading. Any other block is a heading only if all its non-blank runs are bold and it does
    /// not end in ".", "!" or "?". So bold "Warranty" is a heading, but bold "Payment is due." is
    /// not.
    /// </summary>
    internal static bool IsClauseHeading(RichTextBlock block, string? plainText = null)
    {
        if (block.Kind == RichTextBlockKind.Bullet)
        {
            return false;
        }

        // Map passes its already trimmed text. Other callers can omit it, and then it is rebuilt
        // from the runs.
        var trimmed = (plainText ?? string.Concat(block.Runs.Select(run => run.Text))).Trim();
        if (trimmed.Length == 0 || trimmed.Length > MaximumAutomaticHeadingLength
            || trimmed.Contains('\n') || trimmed.Contains('\r'))
        {
            return false;
        }

        if (block.Kind == RichTextBlockKind.Numbered && NumberedHeadingRegex.IsMatch(trimmed))
        {
            return true;
        }

        var visibleRuns = block.Runs.Where(run => !string.IsNullOrWhiteSpace(run.Text)).ToArray();
        if (visibleRuns.Length == 0 || !visibleRuns.All(run => run.Bold))
        {
            return false;
        }

        var terminalCharacter = trimmed[^1];
        return terminalCharacter is not '.' and not '!' and not '?';
    }
}
