/*
 * Chooses recent question/answer turns to send back to the model as conversation context, within a
 * token limit. BuildAsync filters and cleans the history, keeps the last five turns, and then adds
 * turns from newest to oldest. After each addition it renders the whole block and measures it with
 * the caller's token counter. It stops at the first turn that no longer fits.
 * SanitizeAssistantAnswer strips the sources appendix and citation markers from stored answers.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VelteLio.Application.Services.Assistant;

internal sealed record AssistantConversationTurn(
    string UserQuestion,
    string AssistantAnswer);

/// <summary>
/// HistoryTokens is the measured size of PromptBlock, and TokenBudget is the limit that was
/// applied.
/// </summary>
internal sealed record AssistantConversationContextPlan(
    string PromptBlock,
    int TurnsIncluded,
    int HistoryTokens,
    int TokenBudget)
{
    internal static readonly AssistantConversationContextPlan Empty = new(string.Empty, 0, 0, 0);
}

internal static class AssistantConversationContextPolicy
{
    internal const int MaxHistoryTurns = 5;
    internal const int MaxHistoryTokens = 3_500;

    internal static async Task<AssistantConversationContextPlan> BuildAsync(
        bool usesGpu,
        IReadOnlyList<AssistantConversationTurn>? history,
        int availablePromptTokens,
        Func<string, CancellationToken, Task<int>> countTokensAsync,
        CancellationToken cancellationToken)
    {
        // History is used only when usesGpu is true. The null check on the counter comes after
        // this line, so a null counter with no usable history does not throw.
        if (!usesGpu || history is null || history.Count == 0 || availablePromptTokens <= 0)
        {
            return AssistantConversationContextPlan.Empty;
        }

        ArgumentNullException.ThrowIfNull(countTokensAsync);
        // Turns with a blank side are dropped, as are turns whose answer becomes empty after
        // cleaning. The last five remaining turns are kept, oldest first.
        AssistantConversationTurn[] candidates = history
            .Where(turn => !string.IsNullOrWhiteSpace(turn.UserQuestion) &&
                          !string.IsNullOrWhiteSpace(turn.AssistantAnswer))
            .Select(turn => new AssistantConversationTurn(
                turn.UserQuestion.Trim(),
                SanitizeAssistantAnswer(turn.AssistantAnswer)))
            .Where(turn => turn.AssistantAnswer.Length > 0)
            .TakeLast(MaxHistoryTurns)
            .ToArray();

        if (candidates.Length == 0)
        {
            return AssistantConversationContextPlan.Empty;
        }

        // The budget is the smaller of 3500 and the available tokens: 1200 stays 1200, and 10000
        // becomes 3500.
        int tokenBudget = Math.Min(MaxHistoryTokens, Math.Max(0, availablePromptTokens));
        if (tokenBudget == 0)
        {
            return AssistantConversationContextPlan.Empty;
        }

        List<AssistantConversationTurn> selected = new(candidates.Length);
        int selectedTokens = 0;
        // Inserting at the front keeps the block in chronological order. Each pass counts the full
        // rendered block, header included. Example with a budget of 1000: newest alone is 400, the
        // newest two are 900, and three are 1300, so the third is removed and two turns totaling
        // 900 tokens are kept. Because the loop stops at the first overflow, an older turn is
        // never included after a skipped one.
        for (int index = candidates.Length - 1; index >= 0; index--)
        {
            selected.Insert(0, candidates[index]);
            string candidateBlock = BuildPromptBlock(selected);
            int candidateTokens = await countTokensAsync(candidateBlock, cancellationToken).ConfigureAwait(false);
            if (candidateTokens > tokenBudget)
            {
                selected.RemoveAt(0);
                break;
            }

            selectedTokens = candidateTokens;
        }

        // Reached when the newest turn alone exceeds the budget; the budget is still reported.
        if (selected.Count == 0)
        {
            return new AssistantConversationContextPlan(string.Empty, 0, 0, tokenBudget);
        }

        return new AssistantConversationContextPlan(
            BuildPromptBlock(selected),
            selected.Count,
            selectedTokens,
            tokenBudget);
    }

    internal static string BuildPromptBlock(IReadOnlyList<AssistantConversationTurn> turns)
    {
        if (turns.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new();
        builder.AppendLine("GESPRÄCHSKONTEXT (nur zur Auflösung von Rückfragen; keine Wissensquelle):");
        builder.AppendLine("--- BEGINN GESPRÄCHSKONTEXT ---");
        for (int index = 0; index < turns.Count; index++)
        {
            AssistantConversationTurn turn = turns[index];
            // Rounds are numbered from 1 in list order.
            builder.Append("Runde ").Append(index + 1).AppendLine(":");
            builder.Append("Benutzer: ").AppendLine(turn.UserQuestion.Trim());
            // Answers are cleaned here as well, so turns passed in directly also lose their
            // citation markers.
            builder.Append("Assistent: ").AppendLine(SanitizeAssistantAnswer(turn.AssistantAnswer));
            builder.AppendLine();
        }

        builder.AppendLine("--- ENDE GESPRÄCHSKONTEXT ---");
        return builder.ToString().TrimEnd();
    }

    internal static string SanitizeAssistantAnswer(string? answer)
    {
        if (string.IsNullOrWhiteSpace(answer))
        {
            return string.Empty;
        }

        // Line endings are normalized first so that the separator search below matches CRLF text
        // as well.
        string sanitized = answer.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Trim();
        int sourcesSectionIndex = sanitized.IndexOf("\n---\n**Verwendete Handbuchstellen**",
            StringComparison.OrdinalIgnoreCase);
        if (sourcesSectionIndex >= 0)
        {
            sanitized = sanitized[..sourcesSectionIndex].TrimEnd();
        }

        sanitized = Regex.Replace(
            sanitized,
            @"\[(\d+)\]\(veltelio-manual://source/\d+\)",
            string.Empty,
            RegexOptions.IgnoreCase);
        sanitized = Regex.Replace(sanitized, @"\[(\d+)\]", string.Empty);
        // This removes the gap that a deleted marker leaves before punctuation: "Text [1]."
        // becomes "Text ." and then "Text.". The next line collapses runs of spaces or tabs into a
        // single space.
        sanitized = Regex.Replace(sanitized, @"[ \t]+(?=[\.,;:!?])", string.Empty);
        sanitized = Regex.Replace(sanitized, @"[ \t]{2,}", " ");
        return sanitized.Trim();
    }
}
