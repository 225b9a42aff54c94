using VelteLio.Domain;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelteLio.Application.Services.Assistant;

internal sealed class QuoteDraftAssistantService
{
    private const int IntentTokens = 760;
    private const int ResolutionTokens = 620;
    private const int MaxRequestedItems = 30;
    private const int CandidateCount = 5;

    private const string IntentSchema =
        """{"customerQuery":"","validityDays":null,"validUntil":null,"notes":"","globalDiscountPercent":null,"items":[{"query":"","freeText":"","description":"","quantity":1,"unit":"","unitPrice":null,"discountPercent":null}]}""";

    private const string ResolutionSchema =
        """{"customerId":null,"items":[{"index":0,"productId":null}]}""";

    private readonly Infrastructure.Repositories.ICustomerRepository _customers;
    private readonly Infrastructure.Repositories.IProductRepository _products;
    private readonly QuoteService _quoteService;

    internal QuoteDraftAssistantService(
        Infrastructure.Repositories.ICustomerRepository customers,
        Infrastructure.Repositories.IProductRepository products,
        QuoteService quoteService)
    {
        _customers = customers;
        _products = products;
        _quoteService = quoteService;
    }

    internal async Task<QuoteDraftProposal> CreateProposalAsync(
        string request,
        DateOnly quoteDate,
        DateOnly currentValidUntil,
        int currentCustomerId,
        bool vatApplied,
        CustomerLanguage preferredLanguage,
        IProgress<QuoteDraftProgress>? progress,
        CancellationToken cancellationToken)
    {
        AssistantModelFiles.ThrowIfInactive();
        ArgumentException.ThrowIfNullOrWhiteSpace(request);

        progress?.Report(new QuoteDraftProgress(5, QuoteDraftStage.Preparing));
        var customers = _customers.GetAll(includeInactive: false);
        var activeProducts = _products.GetAll(includeInactive: false);
        // GetAll may return an empty collection. The empty list keeps later dictionary and
        // candidate code on a valid, non-null sequence.
        if (activeProducts.Count == 0) activeProducts = [];

        progress?.Report(new QuoteDraftProgress(12, QuoteDraftStage.LoadingModel));
        var runtime = await AssistantRuntimeService.Instance
            .GetForLocalTaskAsync(AppContext.BaseDirectory, preferredLanguage, null, cancellationToken)
            .ConfigureAwait(false);

        progress?.Report(new QuoteDraftProgress(32, QuoteDraftStage.UnderstandingRequest));
        var intentRaw = await runtime.GenerateTaskAsync(
            BuildIntentPrompt(request, quoteDate),
            BuildStructuredSystemPrompt(),
            IntentTokens,
            progress: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        QuoteDraftIntent intent;
        // A malformed answer gets exactly one repair pass that re-emits the previous output
        // against the schema. A second failure propagates as InvalidDataException.
        try { intent = ParseResult(intentRaw, ParseIntent); }
        catch (InvalidDataException exception)
        {
            AppLog.Warning("Quote draft assistant returned invalid intent JSON; retrying once. " + exception.Message);
            var repairedIntent = await runtime.GenerateTaskAsync(
                BuildRepairPrompt(intentRaw, IntentSchema),
                BuildStructuredSystemPrompt(),
                maxTokens: 480,
                progress: null,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            intent = ParseResult(repairedIntent, ParseIntent);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Intent items without query and freeText were already dropped during parsing, so this
        // also covers answers that held only empty items.
        if (intent.Items.Count == 0)
            throw new InvalidDataException(AppText.T("QuoteAiErrorNoItems"));

        progress?.Report(new QuoteDraftProgress(54, QuoteDraftStage.MatchingRecords));
        var customerCandidates = FindCustomerCandidates(intent.CustomerQuery, customers, currentCustomerId);
        var translations = _products.GetAllTranslations()
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Candidate sets are built per intent index, and BuildLines relies on candidateSets[index]
        // lining up with intent.Items[index].
        var productCandidates = intent.Items
            .Select((item, index) => new ProductCandidateSet(
                index,
                item,
                FindProductCandidates(item.Query, activeProducts, translations)))
            .ToArray();

        var resolutionRaw = await runtime.GenerateTaskAsync(
            BuildResolutionPrompt(intent, customerCandidates, productCandidates, preferredLanguage),
            BuildResolutionSystemPrompt(),
            ResolutionTokens,
            progress: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        QuoteDraftResolution resolution;
        try { resolution = ParseResult(resolutionRaw, ParseResolution); }
        catch (InvalidDataException exception)
        {
            AppLog.Warning("Quote draft assistant returned invalid resolution JSON; retrying once. " + exception.Message);
            var repairedResolution = await runtime.GenerateTaskAsync(
                BuildRepairPrompt(resolutionRaw, ResolutionSchema),
                BuildResolutionSystemPrompt(),
                maxTokens: 420,
                progress: null,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            resolution = ParseResult(repairedResolution, ParseResolution);
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new QuoteDraftProgress(78, QuoteDraftStage.BuildingProposal));
        var customer = ResolveCustomer(
            resolution.CustomerId,
            customerCandidates,
            customers,
            currentCustomerId,
            intent.CustomerQuery);
        // The document language follows the resolved customer. The caller's preferred language
        // applies only when no customer is resolved.
        var language = customer?.Language ?? preferredLanguage;
        var lines = BuildLines(
            request,
            intent,
            resolution,
            productCandidates,
            activeProducts,
            language,
            vatApplied);
        // This is reachable only if the intent had items but none produced a line. Kept as a guard
        // so an empty proposal is never returned.
        if (lines.Count == 0)
            throw new InvalidDataException(AppText.T("QuoteAiErrorNoItems"));

        var validUntil = ResolveValidUntil(intent, quoteDate, currentValidUntil);
        progress?.Report(new QuoteDraftProgress(100, QuoteDraftStage.Completed));

        return new QuoteDraftProposal(
            customer?.Id,
            intent.CustomerQuery,
            validUntil,
            intent.Notes,
            lines);
    }

    private IReadOnlyList<QuoteDraftLineProposal> BuildLines(
        string originalRequest,
        QuoteDraftIntent intent,
        QuoteDraftResolution resolution,
        IReadOnlyList<ProductCandidateSet> candidateSets,
        IReadOnlyList<Product> activeProducts,
        CustomerLanguage language,
        bool vatApplied)
    {
        var productById = activeProducts.ToDictionary(x => x.Id);
        // Resolution entries with an out-of-range index are dropped. If the model repeats an
        // index, the last entry for it wins.
        var selected = resolution.Items
            .Where(x => x.Index >= 0 && x.Index < intent.Items.Count)
            .GroupBy(x => x.Index)
            .ToDictionary(g => g.Key, g => g.Last());

        var lines = new List<QuoteDraftLineProposal>();
        for (var index = 0; index < intent.Items.Count; index++)
        {
            var requestedItem = intent.Items[index];
            selected.TryGetValue(index, out var selectedMatch);
            var candidateIds = candidateSets[index].Candidates.Select(x => x.Product.Id).ToHashSet();

            Product? product = null;
            // The model's product choice is used only if it belongs to this position's own
            // candidate set and is still an active product. Otherwise the line falls back to free
            // text.
            if (selectedMatch?.ProductId is { } productId
                && candidateIds.Contains(productId)
                && productById.TryGetValue(productId, out var candidateProduct))
            {
                product = candidateProduct;
            }

            var quantity = ClampQuantity(requestedItem.Quantity);
            // The line discount takes precedence over the global one. The percent is clamped to
            // 0..100 and is kept only if that number appears next to a percent word in the user's
            // own text.
            var explicitPercent = ValidateExplicitPercent(
                originalRequest,
                ClampPercent(requestedItem.DiscountPercent ?? intent.GlobalDiscountPercent));

            if (product is not null)
            {
                var line = _quoteService.CreateLineFromProduct(product, language, quantity, vatApplied);
                if (explicitPercent is { } percent)
                {
                    line.DiscountMode = DiscountType.Percent;
                    line.DiscountPercent = percent;
                    line.DiscountAmount = 0m;
                }
                lines.Add(new QuoteDraftLineProposal(
                    product.Id,
                    requestedItem.Query,
                    line.ItemNo,
                    line.Text,
                    line.Description,
                    line.Quantity,
                    line.Unit,
                    line.UnitPrice,
                    line.DiscountMode,
                    line.DiscountValue,
                    line.VatRate,
                    false));
                continue;
            }

            var freeText = FirstNonEmpty(requestedItem.FreeText, requestedItem.Query, AppText.T("QuoteAiFallbackLineText"));
            var unit = string.IsNullOrWhiteSpace(requestedItem.Unit)
                ? AppText.T("DefaultUnitPiece")
                : requestedItem.Unit.Trim();
            // The unit price is kept only if the number literally appears in the request with a
            // currency or price word nearby. Otherwise the price is 0 and the line is flagged as
            // needing a price (last argument true).
            var explicitUnitPrice = ValidateExplicitUnitPrice(originalRequest, requestedItem.UnitPrice);
            lines.Add(new QuoteDraftLineProposal(
                null,
                requestedItem.Query,
                string.Empty,
                freeText,
                requestedItem.Description,
                quantity,
                unit,
                explicitUnitPrice ?? 0m,
                DiscountType.Percent,
                explicitPercent ?? 0m,
                _quoteService.DefaultVatRateForNewLine(vatApplied),
                explicitUnitPrice is null));
        }

        return lines;
    }

    private static Customer? ResolveCustomer(
        int? resolvedCustomerId,
        IReadOnlyList<ScoredCustomer> candidates,
        IReadOnlyList<Customer> activeCustomers,
        int currentCustomerId,
        string customerQuery)
    {
        // The model's customer ID is accepted only if it was among the offered candidates, so an
        // ID it invents or copies from elsewhere is ignored.
        if (resolvedCustomerId is { } selectedId
            && candidates.Any(x => x.Customer.Id == selectedId))
        {
            return activeCustomers.FirstOrDefault(x => x.Id == selectedId);
        }

        if (string.IsNullOrWhiteSpace(customerQuery) && currentCustomerId > 0)
        {
            var current = activeCustomers.FirstOrDefault(x => x.Id == currentCustomerId);
            if (current is not null) return current;
        }

        // Without a confirmed pick, a customer is taken only when the search is unambiguous: a
        // single candidate, or a top score of at least 0.92. That score comes only from equality,
        // substring containment or near-complete token coverage in Similarity.
        if (candidates.Count == 1 || candidates.FirstOrDefault()?.Score >= 0.92)
            return candidates.FirstOrDefault()?.Customer;

        return null;
    }

    private static DateOnly ResolveValidUntil(
        QuoteDraftIntent intent,
        DateOnly quoteDate,
        DateOnly currentValidUntil)
    {
        // An explicit end date is used only if it is not before the quote date. Next come 1..3650
        // validity days, then the current end date if still valid, and finally quote date plus 30
        // days.
        if (intent.ValidUntil is { } validUntil && validUntil >= quoteDate)
            return validUntil;

        if (intent.ValidityDays is { } days && days > 0 && days <= 3650)
            return quoteDate.AddDays(days);

        return currentValidUntil >= quoteDate ? currentValidUntil : quoteDate.AddDays(30);
    }

    private static IReadOnlyList<ScoredCustomer> FindCustomerCandidates(
        string query,
        IReadOnlyList<Customer> customers,
        int currentCustomerId)
    {
        // With no customer named, the current customer becomes the sole candidate with score 1.0,
        // so ResolveCustomer can keep it.
        if (string.IsNullOrWhiteSpace(query))
        {
            var current = customers.FirstOrDefault(x => x.Id == currentCustomerId);
            return current is null ? [] : [new ScoredCustomer(current, 1.0)];
        }

        return customers
            .Select(customer =>
            {
                // Score against one combined string of number, name, contact and city, so a query
                // naming any of them can hit by substring.
                var value = $"{customer.CustomerNo} {customer.Name} {customer.ContactPerson} {customer.City}";
                return new ScoredCustomer(customer, Similarity(query, value));
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Customer.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(CandidateCount)
            .ToArray();
    }

    private static IReadOnlyList<ScoredProduct> FindProductCandidates(
        string query,
        IReadOnlyList<Product> products,
        IReadOnlyDictionary<int, ProductTranslation[]> translations)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];

        return products
            .Select(product =>
            {
                // Translation names and descriptions are added to the searchable text, so queries
                // in another language can still find the product.
                translations.TryGetValue(product.Id, out var productTranslations);
                var translationText = productTranslations is null
                    ? string.Empty
                    : string.Join(' ', productTranslations.Select(x => x.Name + " " + x.Description));
                var value = $"{product.Sku} {product.NameDe} {product.DescriptionDe} {translationText}";
                return new ScoredProduct(product, Similarity(query, value));
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Product.NameDe, StringComparer.CurrentCultureIgnoreCase)
            .Take(CandidateCount)
            .ToArray();
    }

    private static double Similarity(string query, string candidate)
    {
        var normalizedQuery = Normalize(query);
        var normalizedCandidate = Normalize(candidate);
        // Both strings are accent-folded and lowercased first, so "Müller" and "mueller" differ
        // but "Müller" and "muller" compare equal.
        if (normalizedQuery.Length == 0 || normalizedCandidate.Length == 0) return 0;
        if (normalizedCandidate == normalizedQuery) return 1.0;
        if (normalizedCandidate.Contains(normalizedQuery, StringComparison.Ordinal)) return 0.96;

        var queryTokens = Tokenize(normalizedQuery);
        var candidateTokens = Tokenize(normalizedCandidate);
        if (queryTokens.Count == 0 || candidateTokens.Count == 0) return 0;

        // A query token counts as matched if it equals a candidate token or either is a prefix of
        // the other, so "bera" matches "beratung" and "beratung" matches "bera".
        var prefixMatches = queryTokens.Count(token => candidateTokens.Contains(token)
            || candidateTokens.Any(candidateToken => candidateToken.StartsWith(token, StringComparison.Ordinal)
                                                     || token.StartsWith(candidateToken, StringComparison.Ordinal)));
        if (prefixMatches == 0) return 0;

        // Worked example: 3 query tokens, 2 prefix-matched of which 1 exact gives 2/3 * 0.82 + 1/3
        // * 0.15 = 0.597. A full exact token match gives 0.97 and is capped to 0.94, so token
        // scoring always stays below the 0.96 substring score and the 1.0 equality score.
        var queryCoverage = prefixMatches / (double)queryTokens.Count;
        var exactShare = queryTokens.Count(candidateTokens.Contains) / (double)Math.Max(1, queryTokens.Count) * 0.15;
        return Math.Min(0.94, queryCoverage * 0.82 + exactShare);
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // FormD splits accented letters into base letter plus a combining mark. The marks are then
        // dropped and other punctuation becomes spaces.
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;
            builder.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
        }
        return Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Tokens shorter than 2 characters are dropped so single letters do not produce prefix matches
    /// against everything.
    /// </summary>
    private static HashSet<string> Tokenize(string normalized)
        => normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x.Length >= 2)
            .ToHashSet(StringComparer.Ordinal);

    private static decimal? ValidateExplicitUnitPrice(string request, decimal? value)
    {
        if (value is null || value.Value < 0) return null;
        // Each occurrence is checked against a window of 24 characters on each side. For "5 Std à
        // 120 CHF" with value 120, the window contains "CHF" and "à", so the price is accepted.
        foreach (var pattern in NumericPatterns(value.Value))
        {
            foreach (Match match in Regex.Matches(request, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            {
                var start = Math.Max(0, match.Index - 24);
                var end = Math.Min(request.Length, match.Index + match.Length + 24);
                var context = request[start..end];
                if (Regex.IsMatch(
                    context,
                    "(?:CHF|Fr\\.?|SFr\\.?|Preis|price|prix|prezzo|\\bà\\b|\\bzu\\b|pro\\s+(?:Stk|Stück|Stunde|Std)|/\\s*(?:Stk|Std))",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                {
                    return value.Value;
                }
            }
        }
        return null;
    }

    private static decimal? ValidateExplicitPercent(string request, decimal? value)
    {
        if (value is null) return null;
        foreach (var pattern in NumericPatterns(value.Value))
        {
            // The number may come before or after the percent word, for example "10 %" or "Prozent
            // 10".
            var percentPattern = $@"(?:{pattern})\s*(?:%|Prozent|percent|pourcent|per\s*cento)|(?:%|Prozent|percent|pourcent|per\s*cento)\s*(?:{pattern})";
            if (Regex.IsMatch(request, percentPattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                return value.Value;
        }
        return null;
    }

    /// <summary>
    /// The value is formatted with at most two decimals, for example 12.5 gives "12.5" and "12,5",
    /// so both decimal separators in the request are recognised. The digit lookarounds stop 12 from
    /// matching inside 112 or 120.
    /// </summary>
    private static IReadOnlyList<string> NumericPatterns(decimal value)
    {
        var invariant = value.ToString("0.##", CultureInfo.InvariantCulture);
        var comma = invariant.Replace('.', ',');
        var escapedInvariant = Regex.Escape(invariant);
        var escapedComma = Regex.Escape(comma);
        var trailingZeros = invariant.Contains('.') ? "0*" : string.Empty;
        return escapedInvariant == escapedComma
            ? ["(?<!\\d)" + escapedInvariant + trailingZeros + "(?!\\d)"]
            : ["(?<!\\d)" + escapedInvariant + trailingZeros + "(?!\\d)", "(?<!\\d)" + escapedComma + trailingZeros + "(?!\\d)"];
    }

    /// <summary>
    /// A missing, zero or negative quantity becomes 1. The value is rounded to two places and
    /// capped at 999999.
    /// </summary>
    private static decimal ClampQuantity(decimal? value)
    {
        var result = value ?? 1m;
        if (result <= 0) result = 1m;
        return Math.Min(999999m, Math.Round(result, 2, MidpointRounding.AwayFromZero));
    }

    private static decimal? ClampPercent(decimal? value)
        => value is null
            ? null
            : Math.Min(100m, Math.Max(0m, Math.Round(value.Value, 2, MidpointRounding.AwayFromZero)));

    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;

    private static string BuildStructuredSystemPrompt()
        => """
           Du wandelst eine Benutzerbeschreibung für eine Offerte in streng strukturiertes JSON um.
           Antworte ausschließlich mit genau einem JSON-Objekt, ohne Markdown, Erklärung oder <think>-Text.
           Erfinde keine Kunden, Produkt-IDs, Artikelnummern oder Preise.
           Preise dürfen nur übernommen werden, wenn der Benutzer sie ausdrücklich nennt.
           /no_think
           """;

    private static string BuildResolutionSystemPrompt()
        => """
           Du ordnest einen bereits strukturierten Offertenwunsch ausschließlich den bereitgestellten Kunden- und Produktkandidaten zu.
           Antworte ausschließlich mit genau einem JSON-Objekt, ohne Markdown, Erklärung oder <think>-Text.
           Verwende nur IDs, die in den Kandidaten ausdrücklich vorkommen. Wenn kein Kandidat wirklich passt, verwende null.
           Bevorzuge ein vorhandenes Produkt gegenüber Freitext, aber erzwinge keinen unpassenden Treffer.
           /no_think
           """;

    private static string BuildIntentPrompt(string request, DateOnly quoteDate)
        => $"""
           Extrahiere den Wunsch des Benutzers für eine Offerte.
           Dokumentdatum der Offerte: {quoteDate:yyyy-MM-dd}.

           Regeln:
           - customerQuery: nur der im Text genannte Kunde/Firma/Ansprechpartner; sonst "".
           - validityDays: Anzahl Gültigkeitstage nur wenn ausdrücklich genannt; sonst null.
           - validUntil: konkretes Gültigkeitsdatum als YYYY-MM-DD nur wenn ausdrücklich genannt oder relativ zum Dokumentdatum eindeutig bestimmbar; sonst null.
           - notes: nur ausdrücklich gewünschte allgemeine Bemerkungen zur Offerte; sonst "".
           - globalDiscountPercent: prozentualer Rabatt für alle Positionen nur wenn ausdrücklich global genannt; sonst null.
           - Für jede gewünschte Ware oder Leistung genau einen Eintrag in items erzeugen.
           - query: kurze Suchbeschreibung für ein bestehendes Produkt. Auch bei Dienstleistungen zuerst einen sinnvollen Suchbegriff angeben.
           - freeText: passende Positionsbezeichnung für den Fall, dass kein bestehendes Produkt passt.
           - description: optionale Zusatzbeschreibung aus dem Benutzertext, sonst "".
           - quantity: Menge/Zeit. Wenn nicht genannt 1.
           - unit: Einheit nur wenn genannt oder eindeutig (z.B. Std.); sonst "".
           - unitPrice: nur wenn der Benutzer ausdrücklich einen Einzelpreis nennt; sonst null. Niemals selbst schätzen.
           - discountPercent: positionsbezogener Rabatt nur wenn ausdrücklich genannt; sonst null.
           - Maximal {MaxRequestedItems} Positionen.

           Zielschema:
           {IntentSchema}

           BENUTZERWUNSCH BEGINN
           {request}
           BENUTZERWUNSCH ENDE

           /no_think
           """;

    private static string BuildResolutionPrompt(
        QuoteDraftIntent intent,
        IReadOnlyList<ScoredCustomer> customerCandidates,
        IReadOnlyList<ProductCandidateSet> productCandidates,
        CustomerLanguage language)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Ordne den strukturierten Wunsch den Kandidaten zu.");
        builder.AppendLine("Ein Produkt darf nur gewählt werden, wenn es sachlich zur angefragten Position passt.");
        builder.AppendLine("Wenn kein Produkt passt, productId=null. Erfinde keine IDs.");
        builder.AppendLine();
        builder.AppendLine("KUNDENANFRAGE:");
        builder.AppendLine(string.IsNullOrWhiteSpace(intent.CustomerQuery) ? "(keine)" : intent.CustomerQuery);
        builder.AppendLine("KUNDENKANDIDATEN:");
        if (customerCandidates.Count == 0)
        {
            builder.AppendLine("(keine)");
        }
        else
        {
            // Safe strips semicolons and line breaks so a field value cannot break the
            // "key=value;" line layout the model reads.
            foreach (var candidate in customerCandidates)
                builder.AppendLine($"id={candidate.Customer.Id}; nr={Safe(candidate.Customer.CustomerNo)}; name={Safe(candidate.Customer.Name)}; kontakt={Safe(candidate.Customer.ContactPerson)}; ort={Safe(candidate.Customer.City)}");
        }
        builder.AppendLine();
        builder.AppendLine("POSITIONEN UND PRODUKTKANDIDATEN:");
        foreach (var set in productCandidates)
        {
            // A missing quantity is shown as 1, matching the default that ClampQuantity later
            // applies.
            builder.AppendLine($"Position index={set.Index}; Anfrage={Safe(set.Intent.Query)}; Menge={set.Intent.Quantity?.ToString(CultureInfo.InvariantCulture) ?? "1"}");
            if (set.Candidates.Count == 0)
            {
                builder.AppendLine("  (keine Kandidaten)");
                continue;
            }
            foreach (var candidate in set.Candidates)
            {
                var product = candidate.Product;
                builder.AppendLine($"  id={product.Id}; art={Safe(product.Sku)}; name={Safe(product.NameDe)}; einheit={Safe(product.Unit)}; preis={product.UnitPrice.ToString(CultureInfo.InvariantCulture)}");
            }
        }
        builder.AppendLine();
        builder.AppendLine($"Dokumentsprache: {language}");
        builder.AppendLine("Zielschema:");
        builder.AppendLine(ResolutionSchema);
        // BuildLines maps answers back by this index, so positions the model leaves out simply
        // become free-text lines.
        builder.AppendLine("Gib für jede Position genau einen items-Eintrag mit demselben index zurück.");
        builder.AppendLine("/no_think");
        return builder.ToString();
    }

    private static string BuildRepairPrompt(string previousAnswer, string schema)
        => $"""
            Formatiere die folgende Ausgabe neu als exakt ein gültiges JSON-Objekt.
            Keine Erklärung, kein Markdown, keine zusätzlichen Schlüssel.
            Fehlende oder unklare Werte als null bzw. "" ausgeben.

            Zielschema:
            {schema}

            VORHERIGE AUSGABE BEGINN
            {previousAnswer}
            VORHERIGE AUSGABE ENDE

            /no_think
            """;

    private static T ParseResult<T>(string raw, Func<JsonElement, T> parser)
    {
        // The model may wrap the JSON in think blocks, code fences or prose. Only the span from
        // the first '{' to the last '}' is parsed.
        var json = ExtractJsonObject(raw);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(AppText.T("QuoteAiErrorJsonObjectMissing"));
            return parser(document.RootElement);
        }
        catch (JsonException exception) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(exception))
        {
            AppLog.Warning("Quote draft assistant produced malformed JSON: " + exception.Message);
            throw new InvalidDataException(AppText.T("QuoteAiErrorStructuredJsonMissing"), exception);
        }
    }

    private static QuoteDraftIntent ParseIntent(JsonElement root)
    {
        var items = new List<QuoteDraftIntentItem>();
        if (TryGetProperty(root, "items", out var itemsElement)
            && itemsElement.ValueKind == JsonValueKind.Array)
        {
            // At most MaxRequestedItems positions are read, even if the model returns more.
            foreach (var element in itemsElement.EnumerateArray().Take(MaxRequestedItems))
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                var query = ReadString(element, "query");
                var freeText = ReadString(element, "freeText");
                if (string.IsNullOrWhiteSpace(query) && string.IsNullOrWhiteSpace(freeText)) continue;
                items.Add(new QuoteDraftIntentItem(
                    query,
                    freeText,
                    ReadString(element, "description"),
                    ReadDecimal(element, "quantity"),
                    ReadString(element, "unit"),
                    ReadDecimal(element, "unitPrice"),
                    ReadDecimal(element, "discountPercent")));
            }
        }
        return new QuoteDraftIntent(
            ReadString(root, "customerQuery"),
            ReadInt(root, "validityDays"),
            ReadDate(root, "validUntil"),
            ReadString(root, "notes"),
            ReadDecimal(root, "globalDiscountPercent"),
            items);
    }

    private static QuoteDraftResolution ParseResolution(JsonElement root)
    {
        var items = new List<QuoteDraftResolutionItem>();
        if (TryGetProperty(root, "items", out var itemsElement)
            && itemsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in itemsElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                var index = ReadInt(element, "index") ?? -1;
                var productId = ReadInt(element, "productId");
                // Zero or negative IDs are treated as no choice. A missing or unreadable index
                // becomes -1 and is later discarded.
                items.Add(new QuoteDraftResolutionItem(index, productId is > 0 ? productId : null));
            }
        }
        var customerId = ReadInt(root, "customerId");
        return new QuoteDraftResolution(customerId is > 0 ? customerId : null, items);
    }

    private static string ExtractJsonObject(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidDataException(AppText.T("QuoteAiErrorEmptyResponse"));

        var text = Regex.Replace(raw, "<think>.*?</think>", string.Empty,
            RegexOptions.Singleline | RegexOptions.IgnoreCase).Trim();
        text = text.Replace("```json", string.Empty, StringComparison.OrdinalIgnoreCase)
                   .Replace("```", string.Empty, StringComparison.Ordinal)
                   .Trim();

        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
            throw new InvalidDataException(AppText.T("QuoteAiErrorStructuredJsonMissing"));

        return text[start..(end + 1)];
    }

    /// <summary>
    /// Property names are matched case-insensitively because the model may vary casing, and the
    /// first matching property wins.
    /// </summary>
    private static bool TryGetProperty(
        JsonElement root,
        string name,
        out JsonElement value)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            value = property.Value;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Non-string values such as numbers are taken as their JSON text rather than rejected.
    /// </summary>
    private static string ReadString(JsonElement root, string name)
        => TryGetProperty(root, name, out var value)
           && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
            ? (value.ValueKind == JsonValueKind.String
                ? value.GetString()?.Trim() ?? string.Empty
                : value.ToString().Trim())
            : string.Empty;

    private static int? ReadInt(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out var value)
            || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;
        return int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
            ? number
            : null;
    }

    private static decimal? ReadDecimal(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out var value)
            || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        // Numbers given as strings, such as "12,50", are parsed through AssistantNumberText.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var decimalValue))
            return decimalValue;
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : AssistantNumberText.Parse(text);
    }

    /// <summary>
    /// Anything other than an exact yyyy-MM-dd date is treated as absent.
    /// </summary>
    private static DateOnly? ReadDate(JsonElement root, string name)
        => DateOnly.TryParseExact(
               ReadString(root, name),
               "yyyy-MM-dd",
               CultureInfo.InvariantCulture,
               DateTimeStyles.None,
               out var value)
            ? value
            : null;

    private static string Safe(string? value)
        => Regex.Replace(value ?? string.Empty, @"[\r\n;]+", " ").Trim();

    private sealed record QuoteDraftIntent(
        string CustomerQuery,
        int? ValidityDays,
        DateOnly? ValidUntil,
        string Notes,
        decimal? GlobalDiscountPercent,
        IReadOnlyList<QuoteDraftIntentItem> Items);

    private sealed record QuoteDraftIntentItem(
        string Query,
        string FreeText,
        string Description,
        decimal? Quantity,
        string Unit,
        decimal? UnitPrice,
        decimal? DiscountPercent);

    private sealed record QuoteDraftResolution(
        int? CustomerId,
        IReadOnlyList<QuoteDraftResolutionItem> Items);

    private sealed record QuoteDraftResolutionItem(int Index, int? ProductId);
    private sealed record ScoredCustomer(Customer Customer, double Score);
    private sealed record ScoredProduct(Product Product, double Score);
    private sealed record ProductCandidateSet(
        int Index,
        QuoteDraftIntentItem Intent,
        IReadOnlyList<ScoredProduct> Candidates);
}
