/*
 * Turns a free-text product request into a checked product proposal by running a local assistant
 * model. CreateProposalAsync loads the runtime, asks the model for one JSON object in the
 * DraftSchema shape, and asks once more with a repair prompt if that answer cannot be parsed. Each
 * number the model returns (price, VAT, discount value, discount threshold) is kept only if the
 * same number appears in the user's request next to a matching keyword. Otherwise it falls back to
 * zero, or to the default VAT rate for VAT. The SKU is reduced to uppercase letters, digits and
 * hyphens, and amounts and percentages are rounded and clamped before the proposal is returned.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant;

internal sealed class ProductDraftAssistantService
{
    /// <summary>
    /// Token budget for the first generation only; the repair pass uses its own smaller budget of
    /// 560.
    /// </summary>
    private const int DraftTokens = 900;
    /// <summary>
    /// Target shape shown to the model in both the draft and repair prompts; its property names are
    /// the ones ParseResult looks up, matched without regard to case.
    /// </summary>
    private const string DraftSchema = """
        {"sku":"","nameDe":"","descriptionDe":"","unit":"","unitPrice":null,"vatRate":null,"discountType":"percent","discountValue":null,"discountFromQuantity":null,"isPercentBased":false}
        """;

    /// <summary>
    /// Reports fixed progress steps 5, 15, 38, 78 and 100 itself; the runtime calls get a null
    /// progress, so only these stage reports reach the caller. Throws InvalidDataException if the
    /// repaired answer also fails to parse or if the name comes back empty.
    /// </summary>
    internal async Task<ProductDraftProposal> CreateProposalAsync(
        string request,
        decimal defaultVatRate,
        CustomerLanguage uiLanguage,
        IProgress<ProductDraftProgress> progress,
        CancellationToken cancellationToken)
    {
        AssistantModelFiles.ThrowIfInactive();
        ArgumentException.ThrowIfNullOrWhiteSpace(request);

        progress?.Report(new ProductDraftProgress(5, ProductDraftStage.Preparing));
        progress?.Report(new ProductDraftProgress(15, ProductDraftStage.LoadingModel));
        VelteLioAssistantRuntime runtime = await AssistantRuntimeService.Instance.GetForLocalTaskAsync(
            AppContext.BaseDirectory,
            uiLanguage,
            progress: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        progress?.Report(new ProductDraftProgress(38, ProductDraftStage.UnderstandingRequest));
        string raw = await runtime.GenerateTaskAsync(
            BuildPrompt(request, defaultVatRate),
            BuildSystemPrompt(),
            DraftTokens,
            progress: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        ProductDraftRaw draft;
        try
        {
            // A parse failure here surfaces as InvalidDataException, including recoverable JSON
            // errors that ParseResult converts; that conversion is what routes them into the
            // single repair attempt below.
            draft = ParseResult(raw);
        }
        catch (InvalidDataException ex)
        {
            AppLog.Warning("Product draft assistant returned invalid JSON; retrying once. " + ex.Message);
            // The repair prompt embeds the failed raw answer. A second failure from ParseResult is
            // not caught and propagates to the caller.
            string repairedJson = await runtime.GenerateTaskAsync(
                BuildRepairPrompt(raw),
                BuildSystemPrompt(),
                560,
                progress: null,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            draft = ParseResult(repairedJson);
        }

        // Cancellation is checked again after generation, so a cancelled call does not go on to
        // build and report a completed proposal.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new ProductDraftProgress(78, ProductDraftStage.BuildingProposal));

        // ReadString never returns null, so Trim is safe. The name is the only mandatory field and
        // also the SKU fallback source.
        string name = draft.NameDe.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidDataException(AppText.T("ProductAiErrorNameMissing"));
        }
        string sku = NormalizeSku(draft.Sku, name);
        // A model price with no supporting mention in the request becomes null here, then 0 below.
        // The last constructor argument records that case, so the caller can see the price was not
        // stated.
        decimal? explicitUnitPrice = ValidateExplicitUnitPrice(request, draft.UnitPrice);
        decimal unitPrice = ClampMoney(explicitUnitPrice) ?? 0m;
        decimal? explicitVat = ValidateExplicitVatRate(request, draft.VatRate);
        // For example, if the model answers vatRate 8.1 but the request never writes "MwSt 8,1 %"
        // or similar, the default rate is used instead.
        decimal vat = explicitVat.HasValue ? ClampPercent(explicitVat.Value) : ClampPercent(defaultVatRate);
        DiscountType discountType = ParseDiscountType(draft.DiscountType);
        // A percent discount is clamped to 0..100. An amount discount is only rounded to two
        // places and floored at zero, so 12.345 becomes 12.35.
        decimal discountValue = discountType == DiscountType.Percent
            ? ClampPercent(ValidateExplicitDiscountPercent(request, draft.DiscountValue) ?? 0m)
            : Math.Max(0m, Math.Round(ValidateExplicitDiscountAmount(request, draft.DiscountValue) ?? 0m, 2, MidpointRounding.AwayFromZero));
        decimal fromQuantity = Math.Max(0m, Math.Round(
            ValidateExplicitDiscountThreshold(request, draft.DiscountFromQuantity) ?? 0m,
            2,
            MidpointRounding.AwayFromZero));

        progress?.Report(new ProductDraftProgress(100, ProductDraftStage.Completed));
        // An empty unit falls back to the localized default piece unit, which is also the default
        // named in the prompt.
        return new ProductDraftProposal(
            sku,
            name,
            draft.DescriptionDe.Trim(),
            string.IsNullOrWhiteSpace(draft.Unit) ? AppText.T("DefaultUnitPiece") : draft.Unit.Trim(),
            unitPrice,
            vat,
            discountType,
            discountValue,
            fromQuantity,
            draft.IsPercentBased,
            explicitUnitPrice is null);
    }

    /// <summary>
    /// The system prompt (German) forbids invented prices and discounts. It ends with the /no_think
    /// marker, which is also used in the other prompts.
    /// </summary>
    private static string BuildSystemPrompt()
        => """
        Du erstellst einen strukturierten Vorschlag für ein neues VelteLio-Produkt.
        Antworte ausschließlich mit genau einem JSON-Objekt, ohne Markdown, Erklärung oder <think>-Text.
        Der deutsche Produktname und die deutsche Beschreibung müssen auf Deutsch ausgegeben werden, auch wenn die Anfrage in einer anderen Sprache geschrieben wurde.
        Erfinde keinen Preis: unitPrice ist null, wenn der Benutzer keinen Preis ausdrücklich nennt.
        Rabatte dürfen nur aus ausdrücklich genannten Angaben übernommen werden.
        /no_think
        """;

    /// <summary>
    /// A $$ raw string, so single braces in the schema stay literal and only double braces
    /// interpolate. The request sits between begin/end markers. The default VAT is written in
    /// invariant culture, so it always uses a point.
    /// </summary>
    private static string BuildPrompt(string request, decimal defaultVatRate)
        => $$"""
        Erstelle aus dem Benutzerwunsch einen Vorschlag für genau ein neues Produkt bzw. eine neue Leistungsposition.

        Regeln:
        - sku: übernimm eine ausdrücklich genannte Artikelnummer. Wenn keine genannt ist, erzeuge eine kurze, gut lesbare Artikelnummer aus dem Produktnamen (A-Z, 0-9 und Bindestrich).
        - nameDe: kurzer deutscher Produkt-/Positionsname. Pflichtfeld.
        - descriptionDe: hilfreiche deutsche Beschreibung. Keine erfundenen technischen Eigenschaften ergänzen.
        - unit: z.B. {{AppText.T("DefaultUnitPiece")}}, Std., Tag, Pauschal. Wenn nicht erkennbar, "{{AppText.T("DefaultUnitPiece")}}".
        - unitPrice: nur der ausdrücklich genannte Einzelpreis. Wenn kein Einzelpreis genannt ist, null. Währungssymbole nicht mitsenden.
        - vatRate: nur wenn ausdrücklich genannt; sonst null. VelteLio verwendet dann {{defaultVatRate.ToString(CultureInfo.InvariantCulture)}} %.
        - discountType: "percent" bei Prozent-Rabatt, "amount" bei festem Rabattbetrag. Ohne Rabatt "percent".
        - discountValue: Rabattwert nur wenn ausdrücklich genannt; sonst null.
        - discountFromQuantity: Mindestmenge für den Rabatt nur wenn genannt; sonst null. Beispiel "ab 10 Stück 5 %" => 10.
        - isPercentBased: nur true, wenn der Benutzer ausdrücklich sagt, dass der Produktpreis prozentbasiert ist; sonst false.
        - Keine Übersetzungen erzeugen; diese erstellt VelteLio nach der Benutzerbestätigung separat.

        Zielschema:
        {{DraftSchema}}

        BENUTZERWUNSCH BEGINN
        {{request}}
        BENUTZERWUNSCH ENDE

        /no_think
        """;

    /// <summary>
    /// Asks the model only to reformat its earlier output into the schema, setting unclear optional
    /// numbers to null.
    /// </summary>
    private static string BuildRepairPrompt(string previousAnswer)
        => $$"""
        Formatiere die folgende Ausgabe neu als exakt ein gültiges JSON-Objekt.
        Keine Erklärung, kein Markdown und keine zusätzlichen Schlüssel.
        Unklare optionale Zahlenwerte als null ausgeben.

        Zielschema:
        {{DraftSchema}}

        VORHERIGE AUSGABE BEGINN
        {{previousAnswer}}
        VORHERIGE AUSGABE ENDE

        /no_think
        """;

    /// <summary>
    /// JsonException is turned into InvalidDataException only when AssistantExceptionPolicy deems
    /// it recoverable; any other JsonException escapes the retry in CreateProposalAsync.
    /// </summary>
    private static ProductDraftRaw ParseResult(string raw)
    {
        string json = ExtractJsonObject(raw);
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(AppText.T("ProductAiErrorJsonObjectMissing"));

            return new ProductDraftRaw(
                ReadString(root, "sku"),
                ReadString(root, "nameDe"),
                ReadString(root, "descriptionDe"),
                ReadString(root, "unit"),
                ReadDecimal(root, "unitPrice"),
                ReadDecimal(root, "vatRate"),
                ReadString(root, "discountType"),
                ReadDecimal(root, "discountValue"),
                ReadDecimal(root, "discountFromQuantity"),
                ReadBool(root, "isPercentBased"));
        }
        catch (JsonException ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Warning("Product draft assistant produced malformed JSON: " + ex.Message);
            throw new InvalidDataException(AppText.T("ProductAiErrorStructuredJsonMissing"), ex);
        }
    }

    /// <summary>
    /// Strips &lt;think&gt; blocks and Markdown code fences, then keeps the span from the first '{'
    /// to the last '}'. For example, "Here: {"a":1} done" yields {"a":1}. Text holding two objects
    /// yields one span covering both, which then fails to parse.
    /// </summary>
    private static string ExtractJsonObject(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidDataException(AppText.T("ProductAiErrorEmptyResponse"));

        string trimmed = Regex.Replace(
            raw,
            "<think>.*?</think>",
            string.Empty,
            RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Trim()
            .Replace("```json", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("```", string.Empty, StringComparison.Ordinal)
            .Trim();

        int firstObject = trimmed.IndexOf('{');
        int lastObject = trimmed.LastIndexOf('}');
        if (firstObject < 0 || lastObject <= firstObject)
            throw new InvalidDataException(AppText.T("ProductAiErrorStructuredJsonMissing"));

        return trimmed[firstObject..(lastObject + 1)];
    }

    /// <summary>
    /// Example: name "Beratung Stunde (Bäcker)" with no candidate becomes "BERATUNG-STUNDE-BACKER".
    /// Umlauts become plain vowels, and every other run of characters outside A-Z and 0-9 becomes a
    /// single hyphen. The result is cut to 32 characters with any trailing hyphen removed, and
    /// "PRODUKT" is used if nothing is left.
    /// </summary>
    private static string NormalizeSku(string candidate, string name)
    {
        string source = string.IsNullOrWhiteSpace(candidate) ? name : candidate;
        string normalized = source.ToUpperInvariant()
            .Replace('Ä', 'A')
            .Replace('Ö', 'O')
            .Replace('Ü', 'U');
        normalized = Regex.Replace(normalized, "[^A-Z0-9]+", "-").Trim('-');
        if (normalized.Length > 32)
            normalized = normalized[..32].TrimEnd('-');
        return string.IsNullOrWhiteSpace(normalized) ? "PRODUKT" : normalized;
    }

    /// <summary>
    /// Only "amount" (any case, surrounding spaces ignored) selects Amount; null, empty or any
    /// other text gives Percent.
    /// </summary>
    private static DiscountType ParseDiscountType(string value)
        => string.Equals(value?.Trim(), "amount", StringComparison.OrdinalIgnoreCase)
            ? DiscountType.Amount
            : DiscountType.Percent;

    /// <summary>
    /// Keeps the price only if some occurrence of the number has a currency or price word within 28
    /// characters on either side. For example, "Beratung zu 120 CHF pro Stunde" with value 120
    /// finds "CHF" beside "120" and returns 120.
    /// </summary>
    private static decimal? ValidateExplicitUnitPrice(string request, decimal? value)
    {
        if (value is null || value < 0m)
            return null;
        foreach (string numberPattern in NumericPatterns(value.Value))
        {
            foreach (Match match in Regex.Matches(
                         request,
                         numberPattern,
                         RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                string context = SurroundingContext(request, match.Index, match.Length, 28);
                if (Regex.IsMatch(
                        context,
                        @"(?:CHF|Fr\.?|SFr\.?|Preis|price|prix|prezzo|\bà\b|\bzu\b|pro\s+(?:Stk|Stück|Stunde|Std)|/\s*(?:Stk|Std))",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Requires a tax keyword and the number followed by % within 18 characters on one line, in
    /// either order. Both "MwSt 8.1 %" and "8,1% MWST" confirm the value 8.1.
    /// </summary>
    private static decimal? ValidateExplicitVatRate(string request, decimal? value)
    {
        if (value is null)
            return null;
        foreach (string numberPattern in NumericPatterns(value.Value))
        {
            string pattern = $@"(?:MWST|MwSt|VAT|TVA|IVA)[^\r\n]{{0,18}}(?:{numberPattern})\s*%|" +
                          $@"(?:{numberPattern})\s*%[^\r\n]{{0,18}}(?:MWST|MwSt|VAT|TVA|IVA)";
            if (Regex.IsMatch(request, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return value;
        }
        return null;
    }

    /// <summary>
    /// Same two-order test as for VAT, but with discount words, a 24-character gap and several
    /// spellings of percent.
    /// </summary>
    private static decimal? ValidateExplicitDiscountPercent(string request, decimal? value)
    {
        if (value is null)
            return null;
        foreach (string numberPattern in NumericPatterns(value.Value))
        {
            string pattern = $@"(?:Rabatt|discount|rabais|sconto)[^\r\n]{{0,24}}(?:{numberPattern})\s*(?:%|Prozent|percent|pourcent|per\s*cento)|" +
                          $@"(?:{numberPattern})\s*(?:%|Prozent|percent|pourcent|per\s*cento)[^\r\n]{{0,24}}(?:Rabatt|discount|rabais|sconto)";
            if (Regex.IsMatch(request, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return value;
        }
        return null;
    }

    /// <summary>
    /// The 30-character window around a matching number must contain both a discount word and a
    /// Swiss franc currency marker.
    /// </summary>
    private static decimal? ValidateExplicitDiscountAmount(string request, decimal? value)
    {
        if (value is null || value < 0m)
            return null;
        foreach (string numberPattern in NumericPatterns(value.Value))
        {
            foreach (Match match in Regex.Matches(
                         request,
                         numberPattern,
                         RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                string context = SurroundingContext(request, match.Index, match.Length, 30);
                if (Regex.IsMatch(context, @"(?:Rabatt|discount|rabais|sconto)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
                    Regex.IsMatch(context, @"(?:CHF|Fr\.?|SFr\.?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches forms such as "ab 10 Stück" or "from 10 pcs" for value 10. Because of \s*, "ab10"
    /// also matches.
    /// </summary>
    private static decimal? ValidateExplicitDiscountThreshold(string request, decimal? value)
    {
        if (value is null || value < 0m)
            return null;
        foreach (string numberPattern in NumericPatterns(value.Value))
        {
            string pattern = @"(?:ab|from|dès|da)\s*(?:Menge\s*)?(?:" + numberPattern + @")(?:\s*(?:Stk|Stück|pcs|pièces|pezzi))?";
            if (Regex.IsMatch(request, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return value;
        }
        return null;
    }

    /// <summary>
    /// Builds the number as written with a point and with a comma, so 12.5 yields "12.5" and
    /// "12,5". The "0.##" format drops trailing zeros, so decimal forms accept optional trailing
    /// zeros and a request written "12.50" still matches. The lookarounds stop 5 from matching inside 15 or 50.
    /// </summary>
    private static IReadOnlyList<string> NumericPatterns(decimal value)
    {
        string invariant = value.ToString("0.##", CultureInfo.InvariantCulture);
        string alternate = invariant.Replace('.', ',');
        string escapedInvariant = Regex.Escape(invariant);
        string escapedAlternate = Regex.Escape(alternate);
        // A whole number such as 5 has the same point and comma form, so one pattern is returned,
        // with no trailing-zero allowance.
        return escapedInvariant == escapedAlternate
            ? [@"(?<!\d)" + escapedInvariant + @"(?!\d)"]
            : [@"(?<!\d)" + escapedInvariant + @"0*(?!\d)", @"(?<!\d)" + escapedAlternate + @"0*(?!\d)"];
    }

    /// <summary>
    /// The window is clipped at both string ends. For example, index 5, length 3 and radius 28 give
    /// start 0 and end min(length, 36).
    /// </summary>
    private static string SurroundingContext(string request, int index, int length, int radius)
    {
        int start = Math.Max(0, index - radius);
        int end = Math.Min(request.Length, index + length + radius);
        return request[start..end];
    }

    /// <summary>
    /// Rounds to two places first, then clamps. For example, 105.555 becomes 105.56 and then 100,
    /// and -3 becomes 0.
    /// </summary>
    private static decimal ClampPercent(decimal value)
        => Math.Min(100m, Math.Max(0m, Math.Round(value, 2, MidpointRounding.AwayFromZero)));

    /// <summary>
    /// Null passes through unchanged, so a missing price stays distinguishable from a stated zero.
    /// </summary>
    private static decimal? ClampMoney(decimal? value)
        => value is null ? null : Math.Max(0m, Math.Round(value.Value, 2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Property names are compared without regard to case, and the first match in document order
    /// wins if a name repeats.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// A missing or null property gives an empty string. Non-string values such as numbers or
    /// booleans are returned as their JSON text, trimmed.
    /// </summary>
    private static string ReadString(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out JsonElement value) ||
            value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return string.Empty;
        return value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : value.ToString().Trim();
    }

    /// <summary>
    /// Numbers that fit in decimal are read directly. Strings, and numbers that do not fit, go to
    /// AssistantNumberText.Parse; blank text gives null.
    /// </summary>
    private static decimal? ReadDecimal(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out JsonElement value) ||
            value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal number))
            return number;
        string? raw = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        return string.IsNullOrWhiteSpace(raw) ? null : AssistantNumberText.Parse(raw);
    }

    /// <summary>
    /// Accepts JSON true/false or text that bool.TryParse reads as true in any case. Anything else,
    /// including a missing property, gives false.
    /// </summary>
    private static bool ReadBool(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out JsonElement value))
            return false;
        return value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : bool.TryParse(value.ToString(), out bool parsed) && parsed;
    }

    /// <summary>
    /// Holds the parsed values before any request check. Its string fields come from ReadString and
    /// are therefore never null.
    /// </summary>
    private sealed record ProductDraftRaw(
        string Sku,
        string NameDe,
        string DescriptionDe,
        string Unit,
        decimal? UnitPrice,
        decimal? VatRate,
        string DiscountType,
        decimal? DiscountValue,
        decimal? DiscountFromQuantity,
        bool IsPercentBased);
}
