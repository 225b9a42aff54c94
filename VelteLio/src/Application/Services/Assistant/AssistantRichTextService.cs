/*
 * Runs translate, rewrite and proofread over rich text by sending only its plain text to the
 * shared chat runtime and then putting the results back into the original formatting. The text is
 * parsed into blocks of runs. Each non-blank run becomes a segment with a positional ID, and the
 * segments go to the model as a JSON array inside the prompt. The reply must be a JSON object with
 * exactly those IDs. ParseResponse checks it, and ApplyReplacements swaps each run's text by the
 * same ID scheme before serializing. Nothing here loads the runtime, so a caller must load it
 * first through AssistantRuntimeService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Uses the shared local L chat model for bounded rich-text transformations.
/// The model only transforms text segments; formatting is restored afterward.
/// </summary>
internal sealed class AssistantRichTextService
{
    /// <summary>
    /// The Translate prompts read only targetLanguage, so sourceLanguage is left null here without
    /// tripping RequiredLanguageName.
    /// </summary>
    internal async Task<string> TranslateAsync(
        string value,
        CustomerLanguage targetLanguage,
        CancellationToken cancellationToken)
    {
        return await TransformAsync(
            value,
            AssistantRichTextOperation.Translate,
            targetLanguage,
            sourceLanguage: null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rewrite and Proofread pass the text's own language as sourceLanguage, and both prompts name
    /// it as the language the output must stay in.
    /// </summary>
    internal async Task<string> RewriteAsync(
        string value,
        CustomerLanguage sourceLanguage,
        CancellationToken cancellationToken)
    {
        return await TransformAsync(
            value,
            AssistantRichTextOperation.Rewrite,
            targetLanguage: null,
            sourceLanguage,
            cancellationToken).ConfigureAwait(false);
    }

    internal async Task<string> ProofreadAsync(
        string value,
        CustomerLanguage sourceLanguage,
        CancellationToken cancellationToken)
    {
        return await TransformAsync(
            value,
            AssistantRichTextOperation.Proofread,
            targetLanguage: null,
            sourceLanguage,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared pipeline for all three operations: check the runtime, segment, prompt, make up to two
    /// generation attempts, validate, and rebuild. The formatted input is returned as-is when it
    /// has no non-blank text.
    /// </summary>
    private static async Task<string> TransformAsync(
        string value,
        AssistantRichTextOperation operation,
        CustomerLanguage? targetLanguage,
        CustomerLanguage? sourceLanguage,
        CancellationToken cancellationToken)
    {
        // Fails fast if the runtime is not already loaded. TryGetLoadedRuntime also reports false
        // when the model files are not installed, even if a runtime object exists.
        AssistantModelFiles.ThrowIfInactive();
        if (!AssistantRuntimeService.Instance.TryGetLoadedRuntime(out var runtime) || runtime is null)
        {
            throw new InvalidOperationException(AppText.T("AssistantErrorRuntimeNotLoaded"));
        }

        var blocks = RichTextContent.Parse(value);
        var segments = CreateSegments(blocks);
        // Empty or whitespace-only content produces no segments, so the original string is
        // returned without calling the model.
        if (segments.Count == 0)
        {
            return value;
        }

        var systemPrompt = BuildSystemPrompt(operation, targetLanguage, sourceLanguage);
        var userPrompt = BuildUserPrompt(
            operation,
            targetLanguage,
            sourceLanguage,
            segments);
        // The budget grows with input size. For 600 characters of segment text, 768 + 300 = 1068
        // stays as is. For 100 characters, 818 is raised to 1024. For 7000 characters, 4268 is cut
        // to 4096.
        var maxTokens = Math.Clamp(
            768 + (segments.Sum(x => x.Text.Length) / 2),
            1024,
            4096);
        Exception? lastFailure = null;

        // Exactly two attempts are made. Any validation or generation failure in the first attempt
        // falls through to the second.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The retry reuses the same user prompt and appends a stricter reminder about the
                // required JSON shape and ID set.
                var prompt = attempt == 0
                    ? userPrompt
                    : userPrompt + "\n\nIMPORTANT: Return only the JSON object. " +
                        "Every input ID must occur exactly once and no additional IDs are allowed. /no_think";
                var raw = await runtime.GenerateTaskAsync(
                    prompt,
                    systemPrompt,
                    maxTokens,
                    progress: null,
                    cancellationToken).ConfigureAwait(false);
                // ParseResponse throws InvalidDataException or a JSON parse exception for any
                // reply that breaks the ID contract, and the catch below turns that into a retry.
                var replacements = ParseResponse(raw, segments);
                return ApplyReplacements(blocks, replacements);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded by the filter above, so it ends the loop at once. Other
                // failures are logged and kept so the final exception can carry the last one as
                // its inner exception.
                lastFailure = ex;
                AppLog.Warning($"Assistant rich-text transformation attempt {attempt + 1} failed: {ex.Message}");
            }
        }

        // Reached only when both attempts failed.
        throw new InvalidDataException(
            AppText.T("AssistantErrorRichTextInvalidTransformation"),
            lastFailure);
    }

    /// <summary>
    /// Each ID encodes the run's position, for example block 1 run 2 becomes "b1r2".
    /// ApplyReplacements rebuilds the same IDs from the same loop indices, so the parsed blocks
    /// must not be reordered between the two calls.
    /// </summary>
    private static List<TextSegment> CreateSegments(IReadOnlyList<RichTextBlock> blocks)
    {
        var result = new List<TextSegment>();
        for (var blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
        {
            for (var runIndex = 0; runIndex < blocks[blockIndex].Runs.Count; runIndex++)
            {
                var text = blocks[blockIndex].Runs[runIndex].Text;
                // Whitespace-only runs are never sent to the model. They get no ID, and
                // ApplyReplacements keeps them unchanged.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    result.Add(new TextSegment($"b{blockIndex}r{runIndex}", text));
                }
            }
        }

        return result;
    }

    private static string BuildSystemPrompt(
        AssistantRichTextOperation operation,
        CustomerLanguage? targetLanguage,
        CustomerLanguage? sourceLanguage)
    {
        // Any operation needs its language set. RequiredLanguageName throws if the relevant
        // language is null.
        var operationPrompt = operation switch
        {
            AssistantRichTextOperation.Translate =>
                $"Translate the supplied text into {RequiredLanguageName(targetLanguage)}.",
            AssistantRichTextOperation.Rewrite =>
                $"Rewrite the supplied {RequiredLanguageName(sourceLanguage)} text so it is clear, natural " +
                $"and professional without changing its factual meaning. The output MUST remain in {RequiredLanguageName(sourceLanguage)}; " +
                "never translate it into another language.",
            AssistantRichTextOperation.Proofread =>
                $"Correct spelling, grammar and punctuation in the supplied {RequiredLanguageName(sourceLanguage)} text. " +
                $"Keep the output in {RequiredLanguageName(sourceLanguage)} and preserve wording and meaning wherever no correction is necessary; never translate it into another language.",
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };

        // Shared rules follow the operation line: keep formatting out of the output, leave
        // numbers, URLs and names unchanged, and reply with one JSON object covering exactly the
        // supplied IDs.
        return
            "You are a deterministic text transformation component inside VelteLio.\r\n" +
            operationPrompt + "\r\n" +
            "Formatting is handled by the application and must not be described or emitted.\r\n" +
            "Product numbers, amounts, units, URLs, email addresses, placeholders and proper names must remain semantically unchanged.\r\n" +
            "The input consists of JSON objects with stable IDs. Use the surrounding segments as context, but transform only each object's text value.\r\n" +
            "Return ONLY one valid JSON object mapping every supplied ID to its transformed text.\r\n" +
            "Every input ID must occur exactly once. Do not add IDs. Do not omit IDs. Do not return Markdown, explanations or code fences.\r\n" +
            "/no_think";
    }

    private static string BuildUserPrompt(
        AssistantRichTextOperation operation,
        CustomerLanguage? targetLanguage,
        CustomerLanguage? sourceLanguage,
        IReadOnlyList<TextSegment> segments)
    {
        var operationPrompt = operation switch
        {
            AssistantRichTextOperation.Translate =>
                $"Translate all text values to {RequiredLanguageName(targetLanguage)}.",
            AssistantRichTextOperation.Rewrite =>
                $"Rephrase all text values in {RequiredLanguageName(sourceLanguage)} while preserving meaning. Output only {RequiredLanguageName(sourceLanguage)} text; do not translate.",
            AssistantRichTextOperation.Proofread =>
                $"Correct only spelling, grammar and punctuation in {RequiredLanguageName(sourceLanguage)}. Output only {RequiredLanguageName(sourceLanguage)} text; do not translate.",
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };
        // Produces an array such as [{"id":"b0r0","text":"Hello"}]. The reply is expected as an
        // object keyed by those IDs instead.
        var json = JsonSerializer.Serialize(segments.Select(x => new { id = x.Id, text = x.Text }));
        return operationPrompt + "\n" +
            "Return a JSON object of the form {\"b0r0\":\"...\"}.\n" +
            "Input segments:\n" + json + "\n/no_think";
    }

    private static Dictionary<string, string> ParseResponse(
        string raw,
        IReadOnlyList<TextSegment> segments)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidDataException(AppText.T("AssistantErrorRichTextEmptyResponse"));
        }

        // A reasoning block is dropped by keeping only the text after the last closing think tag.
        var candidate = raw.Trim();
        var thinkEnd = candidate.LastIndexOf("</think>", StringComparison.OrdinalIgnoreCase);
        if (thinkEnd >= 0)
        {
            candidate = candidate[(thinkEnd + "</think>".Length)..].Trim();
        }

        // Taking the span from the first opening brace to the last closing brace cuts away
        // surrounding prose or code fences. A reply like "Here: {...} done" yields just "{...}".
        var start = candidate.IndexOf('{');
        var end = candidate.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            throw new InvalidDataException(AppText.T("AssistantErrorRichTextJsonMissing"));
        }

        // Malformed JSON throws from JsonDocument.Parse, which the caller's retry loop catches
        // like any other validation failure.
        using var document = JsonDocument.Parse(candidate[start..(end + 1)]);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(AppText.T("AssistantErrorRichTextJsonObjectExpected"));
        }

        var expectedIds = segments.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each property must be a known ID with a string value. The first violation rejects the
        // whole reply.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!expectedIds.Contains(property.Name))
            {
                throw new InvalidDataException(
                    AppText.Format("AssistantErrorRichTextUnexpectedSegmentId", property.Name));
            }

            if (property.Value.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException(
                    AppText.Format("AssistantErrorRichTextSegmentNotString", property.Name));
            }

            // JsonDocument keeps repeated property names when enumerating, so a duplicated ID is
            // caught here by TryAdd failing.
            if (!result.TryAdd(property.Name, property.Value.GetString() ?? string.Empty))
            {
                throw new InvalidDataException(
                    AppText.Format("AssistantErrorRichTextDuplicateSegmentId", property.Name));
            }
        }

        // After the loop every key is known and unique, so this check rejects replies that omitted
        // any ID.
        if (result.Count != expectedIds.Count || expectedIds.Any(id => !result.ContainsKey(id)))
        {
            throw new InvalidDataException(AppText.T("AssistantErrorRichTextMissingSegments"));
        }

        return result;
    }

    /// <summary>
    /// Rebuilds every block in order with its original Kind. Only run text changes. The with
    /// expression carries over each run's other properties, and runs with no matching ID keep their
    /// original text.
    /// </summary>
    private static string ApplyReplacements(
        IReadOnlyList<RichTextBlock> blocks,
        IReadOnlyDictionary<string, string> replacements)
    {
        var result = new List<RichTextBlock>(blocks.Count);
        for (var blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
        {
            var block = blocks[blockIndex];
            var runs = new List<RichTextRun>(block.Runs.Count);
            for (var runIndex = 0; runIndex < block.Runs.Count; runIndex++)
            {
                var originalRun = block.Runs[runIndex];
                var id = $"b{blockIndex}r{runIndex}";
                runs.Add(replacements.TryGetValue(id, out var replacement)
                    ? originalRun with { Text = replacement }
                    : originalRun);
            }

            result.Add(new RichTextBlock(block.Kind, runs));
        }

        return RichTextContent.Serialize(result);
    }

    /// <summary>
    /// Throws when the language required by the chosen operation was not supplied.
    /// </summary>
    private static string RequiredLanguageName(CustomerLanguage? language)
    {
        if (language is null)
        {
            throw new ArgumentOutOfRangeException(nameof(language));
        }

        return LanguageName(language.Value);
    }

    private static string LanguageName(CustomerLanguage language)
    {
        // Languages without an English name here fall back to the enum member's name.
        return language switch
        {
            CustomerLanguage.FR => "French",
            CustomerLanguage.IT => "Italian",
            CustomerLanguage.EN => "English",
            CustomerLanguage.DE => "German",
            _ => language.ToString()
        };
    }

    /// <summary>
    /// One model-facing unit: the positional ID and the run text sent for transformation.
    /// </summary>
    private sealed record TextSegment(string Id, string Text);
}
