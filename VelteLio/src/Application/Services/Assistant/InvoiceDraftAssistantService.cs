/*
 * Turns a free-text invoice request into a draft proposal by asking a language model twice, with
 * local matching between the two calls. The first call pulls out a structured intent: customer
 * query, due terms and requested items. Its JSON is parsed, and one repair call is made if parsing
 * fails. Customers and products are then scored locally, and the top matches per query go to a
 * second call that may only pick IDs from those lists. The code checks those picks again before
 * building lines through InvoiceService. Model-supplied prices and percentages survive only when
 * the same number appears in the user's original text next to a price or percent word.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Holds only the three injected dependencies; every helper below is static and works on values
/// passed in, so a single CreateProposalAsync call carries all per-request state.
/// </summary>
internal sealed class InvoiceDraftAssistantService
{
    /// <summary>
    /// Budgets passed to GenerateTaskAsync for the first and second model calls; the repair calls
    /// use their own smaller literals, 480 and 420.
    /// </summary>
    private const int IntentTokens = 760;
    private const int ResolutionTokens = 620;
    /// <summary>
    /// Stated to the model in the intent prompt and also enforced by ParseIntent through Take, so a
    /// 31st item from the model is dropped without error.
    /// </summary>
    private const int MaxRequestedItems = 30;
    /// <summary>
    /// Caps each customer and product candidate list; since the resolution step may only accept IDs
    /// from these lists, a correct record ranked sixth can never be chosen.
    /// </summary>
    private const int CandidateCount = 5;

    private readonly ICustomerRepository _customers;
    private readonly IProductRepository _products;
    private readonly InvoiceService _invoiceService;

    /// <summary>
    /// Example JSON shown to the model in the intent and repair prompts; its keys must match the
    /// names ParseIntent reads, which are compared case-insensitively.
    /// </summary>
    private const string IntentSchema =
        "{\"customerQuery\":\"\",\"paymentTermsDays\":null,\"dueDate\":null,\"notes\":\"\"," +
        "\"globalDiscountPercent\":null,\"items\":[{\"query\":\"\",\"freeText\":\"\",\"description\":\"\"," +
        "\"quantity\":1,\"unit\":\"\",\"unitPrice\":null,\"discountPercent\":null}]}";

    /// <summary>
    /// Shape ParseResolution expects; the index values refer to positions in the parsed intent
    /// items.
    /// </summary>
    private const string ResolutionSchema = "{\"customerId\":null,\"items\":[{\"index\":0,\"productId\":null}]}";

    internal InvoiceDraftAssistantService(
        ICustomerRepository customers,
        IProductRepository products,
        InvoiceService invoiceService)
    {
        _customers = customers;
        _products = products;
        _invoiceService = invoiceService;
    }

    /// <summary>
    /// Runs the full pipeline and reports fixed progress percentages (5, 12, 32, 54, 78, 100) at
    /// each stage. It throws InvalidDataException when no usable items come out or when JSON still
    /// cannot be parsed after one repair. currentCustomerId and currentDueDate are the values
    /// already on the form and act as fallbacks.
    /// </summary>
    internal async Task<InvoiceDraftProposal> CreateProposalAsync(
        string request,
        DateOnly invoiceDate,
        DateOnly currentDueDate,
        int currentCustomerId,
        bool vatApplied,
        CustomerLanguage preferredLanguage,
        IProgress<InvoiceDraftProgress>? progress,
        CancellationToken cancellationToken)
    {
        AssistantModelFiles.ThrowIfInactive();
        ArgumentException.ThrowIfNullOrWhiteSpace(request);

        progress?.Report(new InvoiceDraftProgress(5, InvoiceDraftStage.Preparing));
        var customers = _customers.GetAll(false);
        var activeProducts = _products.GetAll(false);
        if (activeProducts.Count == 0)
            activeProducts = Array.Empty<Product>();

        progress?.Report(new InvoiceDraftProgress(12, InvoiceDraftStage.LoadingModel));
        // Model loading gets progress: null, so only the fixed stage reports from this method
        // reach the caller.
        var runtime = await AssistantRuntimeService.Instance
            .GetForLocalTaskAsync(AppContext.BaseDirectory, preferredLanguage, progress: null, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        progress?.Report(new InvoiceDraftProgress(32, InvoiceDraftStage.UnderstandingRequest));
        var rawIntent = await runtime.GenerateTaskAsync(
                BuildIntentPrompt(request, invoiceDate),
                BuildStructuredSystemPrompt(),
                IntentTokens,
                progress: null,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        InvoiceDraftIntent intent;
        try
        {
            // ParseResult raises InvalidDataException for an empty reply, a reply without braces,
            // a non-object root or a recoverable JSON error. The catch then makes exactly one
            // repair call with the bad output and the schema; if the repaired output fails too,
            // the exception reaches the caller.
            intent = ParseResult(rawIntent, ParseIntent);
        }
        catch (InvalidDataException ex)
        {
            AppLog.Warning("Invoice draft assistant returned invalid intent JSON; retrying once. " + ex.Message);
            var repaired = await runtime.GenerateTaskAsync(
                    BuildRepairPrompt(rawIntent, IntentSchema),
                    BuildStructuredSystemPrompt(),
                    480,
                    progress: null,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            intent = ParseResult(repaired, ParseIntent);
        }

        // Parsing does not observe the token, so cancellation is checked again here before the
        // matching work.
        cancellationToken.ThrowIfCancellationRequested();
        // ParseIntent skips items that have neither query nor freeText, so a reply listing only
        // empty items also ends here.
        if (intent.Items.Count == 0)
            throw new InvalidDataException(AppText.T("InvoiceAiErrorNoItems"));

        progress?.Report(new InvoiceDraftProgress(54, InvoiceDraftStage.MatchingRecords));
        var customerCandidates = FindCustomerCandidates(intent.CustomerQuery, customers, currentCustomerId);
        // Translations are grouped by product id once per request, so scoring each product is a
        // dictionary lookup rather than a scan of all rows.
        var allTranslations = _products.GetAllTranslations()
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Each set's Index is the item's position in intent.Items; BuildLines relies on
        // candidateSets[i] belonging to intent.Items[i].
        var candidateSets = intent.Items
            .Select((item, index) => new ProductCandidateSet(
                index,
                item,
                FindProductCandidates(item.Query, activeProducts, allTranslations)))
            .ToArray();

        // The second call sees only the locally scored candidates, never the full customer or
        // product lists.
        var rawResolution = await runtime.GenerateTaskAsync(
                BuildResolutionPrompt(intent, customerCandidates, candidateSets, preferredLanguage),
                BuildResolutionSystemPrompt(),
                ResolutionTokens,
                progress: null,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        InvoiceDraftResolution resolution;
        try
        {
            resolution = ParseResult(rawResolution, ParseResolution);
        }
        catch (InvalidDataException ex)
        {
            AppLog.Warning("Invoice draft assistant returned invalid resolution JSON; retrying once. " + ex.Message);
            var repaired = await runtime.GenerateTaskAsync(
                    BuildRepairPrompt(rawResolution, ResolutionSchema),
                    BuildResolutionSystemPrompt(),
                    420,
                    progress: null,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            resolution = ParseResult(repaired, ParseResolution);
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new InvoiceDraftProgress(78, InvoiceDraftStage.BuildingProposal));
        // A resolved customer's own language overrides preferredLanguage for product texts on the
        // lines.
        var customer = ResolveCustomer(resolution.CustomerId, customerCandidates, customers, currentCustomerId, intent.CustomerQuery);
        var language = customer?.Language ?? preferredLanguage;
        var lines = BuildLines(request, intent, resolution, candidateSets, activeProducts, language, vatApplied);
        if (lines.Count == 0)
            throw new InvalidDataException(AppText.T("InvoiceAiErrorNoItems"));

        var dueDate = ResolveDueDate(intent, invoiceDate, currentDueDate);
        progress?.Report(new InvoiceDraftProgress(100, InvoiceDraftStage.Completed));
        // The raw CustomerQuery is returned even when no customer was resolved, so the caller
        // still has the name the user typed.
        return new InvoiceDraftProposal(customer?.Id, intent.CustomerQuery, dueDate, intent.Notes, lines);
    }

    /// <summary>
    /// Produces exactly one proposal per intent item, in item order. A catalog product is used only
    /// when the model's chosen id is in that item's own candidate set and is also in
    /// activeProducts; otherwise a free-text line is built from the parsed item.
    /// </summary>
    private IReadOnlyList<InvoiceDraftLineProposal> BuildLines(
        string originalRequest,
        InvoiceDraftIntent intent,
        InvoiceDraftResolution resolution,
        IReadOnlyList<ProductCandidateSet> candidateSets,
        IReadOnlyList<Product> activeProducts,
        CustomerLanguage language,
        bool vatApplied)
    {
        var productsById = activeProducts.ToDictionary(x => x.Id);
        // Resolution entries with an index outside the item range are discarded, and for repeated
        // indexes the last entry wins. Example with two items: entries (0, 7), (0, 9), (5, 3) give
        // index 0 → product 9, and index 5 is dropped.
        var selectedByIndex = resolution.Items
            .Where(x => x.Index >= 0 && x.Index < intent.Items.Count)
            .GroupBy(x => x.Index)
            .ToDictionary(g => g.Key, g => g.Last());
        var proposals = new List<InvoiceDraftLineProposal>();

        for (var i = 0; i < intent.Items.Count; i++)
        {
            var requested = intent.Items[i];
            selectedByIndex.TryGetValue(i, out var selected);
            // Checking the candidate set rejects an id that exists in the catalog but was never
            // offered for this position.
            var candidateIds = candidateSets[i].Candidates.Select(x => x.Product.Id).ToHashSet();
            Product? product = null;
            if (selected?.ProductId is { } productId
                && candidateIds.Contains(productId)
                && productsById.TryGetValue(productId, out var directProduct))
            {
                product = directProduct;
            }

            // Example: quantity null or -3 becomes 1; 2.345 becomes 2.35.
            var quantity = ClampQuantity(requested.Quantity);
            // An item's own discount takes precedence over the global one. After clamping to
            // 0–100, the value is kept only if the request text states that number with a percent
            // word: a returned 10 for "10 % Rabatt" is kept, a returned 15 is dropped.
            var percent = ValidateExplicitPercent(
                originalRequest,
                ClampPercent(requested.DiscountPercent ?? intent.GlobalDiscountPercent));
            if (product is not null)
            {
                // For matched products, text, unit, price and VAT come from InvoiceService; any
                // unitPrice the model returned is ignored on this path.
                var line = _invoiceService.CreateLineFromProduct(product, language, quantity, vatApplied);
                // With no verified percentage, the line keeps whatever discount
                // CreateLineFromProduct gave it.
                if (percent is not null)
                {
                    line.DiscountMode = DiscountType.Percent;
                    line.DiscountPercent = percent.Value;
                    line.DiscountAmount = 0m;
                }

                proposals.Add(new InvoiceDraftLineProposal(
                    product.Id,
                    requested.Query,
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
            }
            else
            {
                // The label falls back from freeText to query to a localized placeholder and is
                // trimmed.
                var text = FirstNonEmpty(requested.FreeText, requested.Query, AppText.T("InvoiceAiFallbackLineText"));
                var unit = string.IsNullOrWhiteSpace(requested.Unit)
                    ? AppText.T("DefaultUnitPiece")
                    : requested.Unit.Trim();
                // The price is kept only when the request shows it near a currency or price word;
                // otherwise the line gets 0, and the final flag of the proposal is true, marking
                // the missing price. Catalog lines pass false.
                var explicitPrice = ValidateExplicitUnitPrice(originalRequest, requested.UnitPrice);
                proposals.Add(new InvoiceDraftLineProposal(
                    null,
                    requested.Query,
                    string.Empty,
                    text,
                    requested.Description,
                    quantity,
                    unit,
                    explicitPrice ?? 0m,
                    DiscountType.Percent,
                    percent ?? 0m,
                    _invoiceService.DefaultVatRateForNewLine(vatApplied),
                    explicitPrice is null));
            }
        }

        return proposals;
    }

    /// <summary>
    /// Tries three rules in order: the model's id when it is among the candidates, then the form's
    /// current customer when the request named nobody, then the top candidate unless the match is
    /// ambiguous.
    /// </summary>
    private static Customer? ResolveCustomer(
        int? resolvedCustomerId,
        IReadOnlyList<ScoredCustomer> candidates,
        IReadOnlyList<Customer> activeCustomers,
        int currentCustomerId,
        string customerQuery)
    {
        if (resolvedCustomerId is { } selectedId
            && candidates.Any(x => x.Customer.Id == selectedId))
        {
            // The lookup goes through the full customer list, because candidates only carry what
            // was scored.
            return activeCustomers.FirstOrDefault(x => x.Id == selectedId);
        }

        if (string.IsNullOrWhiteSpace(customerQuery) && currentCustomerId > 0)
        {
            var current = activeCustomers.FirstOrDefault(x => x.Id == currentCustomerId);
            if (current is not null) return current;
        }

        if (candidates.Count != 1 && candidates.FirstOrDefault()?.Score < 0.92)
            return null;
        return candidates.FirstOrDefault()?.Customer;
    }

    /// <summary>
    /// Example: with paymentTermsDays 20 and no valid dueDate, the result is invoice date + 20
    /// days. A dueDate before the invoice date is ignored, and terms outside 1–3650 days are
    /// ignored.
    /// </summary>
    private static DateOnly ResolveDueDate(
        InvoiceDraftIntent intent,
        DateOnly invoiceDate,
        DateOnly currentDueDate)
    {
        if (intent.DueDate is { } explicitDueDate && explicitDueDate >= invoiceDate)
            return explicitDueDate;
        if (intent.PaymentTermsDays is > 0 and <= 3650)
            return invoiceDate.AddDays(intent.PaymentTermsDays.Value);
        // The form's current due date is kept only if it is not before the invoice date; otherwise
        // 30 days are used.
        return currentDueDate >= invoiceDate ? currentDueDate : invoiceDate.AddDays(30);
    }

    private static IReadOnlyList<ScoredCustomer> FindCustomerCandidates(
        string query,
        IReadOnlyList<Customer> customers,
        int currentCustomerId)
    {
        // With no customer query, the only possible candidate is the current customer, at score
        // 1.0. A current id of 0 or an unknown id gives an empty list.
        if (string.IsNullOrWhiteSpace(query))
        {
            var currentCustomer = customers.FirstOrDefault(x => x.Id == currentCustomerId);
            return currentCustomer is null
                ? Array.Empty<ScoredCustomer>()
                : [new ScoredCustomer(currentCustomer, 1.0)];
        }

        // The customer number, name, contact and city are matched as one string. Zero scores are
        // removed, and ties are ordered by name so the top five are stable.
        return customers
            .Select(customer => new ScoredCustomer(
                customer,
                Similarity(query, $"{customer.CustomerNo} {customer.Name} {customer.ContactPerson} {customer.City}")))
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
        // An empty item query yields no candidates, so that item can only become a free-text line.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<ScoredProduct>();
        return products
            .Select(product =>
            {
                translations.TryGetValue(product.Id, out var rows);
                var translationText = rows is null
                    ? string.Empty
                    : string.Join(' ', rows.Select(x => x.Name + " " + x.Description));
                // SKU, German name and description, and every translation's name and description
                // are searched as one text, so a query in any stored language can match.
                var text = $"{product.Sku} {product.NameDe} {product.DescriptionDe} {translationText}";
                return new ScoredProduct(product, Similarity(query, text));
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Product.NameDe, StringComparer.CurrentCultureIgnoreCase)
            .Take(CandidateCount)
            .ToArray();
    }

    /// <summary>
    /// Scores on three levels after normalizing: 1.0 for equal strings, 0.96 when the candidate
    /// contains the query as a substring, and at most 0.94 from token overlap. Example: "wartung
    /// heizung" against "WH-01 Heizungswartung" has no substring hit. "heizung" prefixes
    /// "heizungswartung" and "wartung" matches nothing, so coverage is 0.5, giving 0.41 with no
    /// exact bonus.
    /// </summary>
    private static double Similarity(string query, string candidate)
    {
        var normalizedQuery = Normalize(query);
        var normalizedCandidate = Normalize(candidate);
        if (normalizedQuery.Length == 0 || normalizedCandidate.Length == 0) return 0;
        if (normalizedCandidate == normalizedQuery) return 1.0;
        // A short fragment such as "heiz" inside "heizung" already scores 0.96, which is above
        // ResolveCustomer's 0.92 cutoff.
        if (normalizedCandidate.Contains(normalizedQuery, StringComparison.Ordinal)) return 0.96;

        var queryTokens = Tokenize(normalizedQuery);
        var candidateTokens = Tokenize(normalizedCandidate);
        if (queryTokens.Count == 0 || candidateTokens.Count == 0) return 0;

        // A query token counts when it equals a candidate token or when either token is a prefix
        // of the other.
        var matching = queryTokens.Count(token =>
            candidateTokens.Contains(token)
            || candidateTokens.Any(candidateToken =>
                candidateToken.StartsWith(token, StringComparison.Ordinal)
                || token.StartsWith(candidateToken, StringComparison.Ordinal)));
        if (matching == 0) return 0;

        var coverage = (double)matching / queryTokens.Count;
        // Only exact token hits earn the bonus of up to 0.15. Two exact tokens out of two give
        // 0.82 + 0.15 = 0.97, which the cap brings down to 0.94, below the substring score.
        var exactBonus = queryTokens.Count(candidateTokens.Contains) / (double)Math.Max(1, queryTokens.Count) * 0.15;
        return Math.Min(0.94, coverage * 0.82 + exactBonus);
    }

    /// <summary>
    /// Example: "Müller-AG" decomposes the ü into u plus a combining mark, drops the mark,
    /// lowercases, and turns the hyphen into a space, giving "muller ag".
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            builder.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Tokens shorter than two characters are dropped, and the set counts repeated words once, so
    /// they cannot inflate coverage.
    /// </summary>
    private static HashSet<string> Tokenize(string normalized)
    {
        return normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x.Length >= 2)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Example: for "3 Std zu 120", a returned 120 matches the number, and the window around it
    /// contains "zu", so it is kept. A returned 150 that appears nowhere gives null, and the line
    /// gets price 0.
    /// </summary>
    private static decimal? ValidateExplicitUnitPrice(string request, decimal? value)
    {
        if (value is null or < 0) return null;
        foreach (var pattern in NumericPatterns(value.Value))
        {
            foreach (Match match in Regex.Matches(request, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // Takes up to 24 characters on each side of the number, clamped to the string's
                // ends, as the context searched for a price word.
                var left = Math.Max(0, match.Index - 24);
                var right = Math.Min(request.Length, match.Index + match.Length + 24);
                var around = request[left..right];
                if (Regex.IsMatch(around, @"(?:CHF|Fr\.?|SFr\.?|Preis|price|prix|prezzo|\bà\b|\bzu\b|pro\s+(?:Stk|Stück|Stunde|Std)|/\s*(?:Stk|Std))",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    return value.Value;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The number must be directly preceded or followed, apart from whitespace, by a percent sign
    /// or word. Because ClampPercent runs first, a negative model value becomes 0 and survives only
    /// if "0 %" is in the text.
    /// </summary>
    private static decimal? ValidateExplicitPercent(string request, decimal? value)
    {
        if (value is null) return null;
        foreach (var pattern in NumericPatterns(value.Value))
        {
            var percentPattern = $@"(?:{pattern})\s*(?:%|Prozent|percent|pourcent|per\s*cento)|(?:%|Prozent|percent|pourcent|per\s*cento)\s*(?:{pattern})";
            if (Regex.IsMatch(request, percentPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return value.Value;
        }
        return null;
    }

    private static IReadOnlyList<string> NumericPatterns(decimal value)
    {
        // Invariant culture fixes the dot separator before the comma form is derived, and "0.##"
        // keeps at most two decimals.
        var dot = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var comma = dot.Replace('.', ',');
        var zeros = dot.Contains('.') ? "0*" : string.Empty;
        var escapedDot = Regex.Escape(dot) + zeros;
        var escapedComma = Regex.Escape(comma) + zeros;
        // For a whole number such as 40, the dot and comma forms are the same, so only one pattern
        // is returned. For 12.5 the patterns match "12.5" or "12,5", with optional trailing zeros
        // such as "12.50". The digit lookarounds stop 40 from matching inside 140 or 4.05.
        return escapedDot == escapedComma
            ? [@"(?<!\d)" + escapedDot + @"(?!\d)"]
            : [@"(?<!\d)" + escapedDot + @"(?!\d)", @"(?<!\d)" + escapedComma + @"(?!\d)"];
    }

    /// <summary>
    /// A null or non-positive quantity becomes 1; the rest is rounded to two decimals and capped at
    /// 999999.
    /// </summary>
    private static decimal ClampQuantity(decimal? value)
    {
        var quantity = value ?? 1m;
        if (quantity <= 0) quantity = 1m;
        return Math.Min(999999m, Math.Round(quantity, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Rounds first, then clamps: 120 becomes 100 and -5 becomes 0. Null stays null, so "no
    /// discount" is kept distinct from 0.
    /// </summary>
    private static decimal? ClampPercent(decimal? value)
    {
        if (value is null) return null;
        return Math.Min(100m, Math.Max(0m, Math.Round(value.Value, 2, MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;

    /// <summary>
    /// German instructions for JSON-only output without invented customers, IDs or prices; the code
    /// checks IDs and prices itself regardless of what the model does.
    /// </summary>
    private static string BuildStructuredSystemPrompt()
        => """
Du wandelst eine Benutzerbeschreibung für eine Rechnung in streng strukturiertes JSON um.
Antworte ausschließlich mit genau einem JSON-Objekt, ohne Markdown, Erklärung oder <think>-Text.
Erfinde keine Kunden, Produkt-IDs, Artikelnummern oder Preise.
Preise dürfen nur übernommen werden, wenn der Benutzer sie ausdrücklich nennt.
/no_think
""";

    private static string BuildResolutionSystemPrompt()
        => """
Du ordnest einen bereits strukturierten Rechnungswunsch ausschließlich den bereitgestellten Kunden- und Produktkandidaten zu.
Antworte ausschließlich mit genau einem JSON-Objekt, ohne Markdown, Erklärung oder <think>-Text.
Verwende nur IDs, die in den Kandidaten ausdrücklich vorkommen. Wenn kein Kandidat wirklich passt, verwende null.
Bevorzuge ein vorhandenes Produkt gegenüber Freitext, aber erzwinge keinen unpassenden Treffer.
/no_think
""";

    /// <summary>
    /// The invoice date is embedded as yyyy-MM-dd so relative due dates can be turned into the
    /// exact format ReadDate accepts; the user's text sits between BEGIN and END markers.
    /// </summary>
    private static string BuildIntentPrompt(string request, DateOnly invoiceDate)
        => $"""
Extrahiere den Wunsch des Benutzers für eine Rechnung.
Dokumentdatum der Rechnung: {invoiceDate:yyyy-MM-dd}.

Regeln:
- customerQuery: nur der im Text genannte Kunde/Firma/Ansprechpartner; sonst "".
- paymentTermsDays: Anzahl Tage Zahlungsziel nur wenn ausdrücklich genannt (z.B. "zahlbar in 20 Tagen", "Zahlungsziel 20 Tage"); sonst null.
- dueDate: konkretes Fälligkeitsdatum als YYYY-MM-DD nur wenn ausdrücklich genannt oder relativ zum Dokumentdatum eindeutig bestimmbar; sonst null.
- notes: nur ausdrücklich gewünschte allgemeine Bemerkungen zur Rechnung; sonst "".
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

    /// <summary>
    /// Lists each customer and product candidate as semicolon-separated key=value pairs, with the
    /// ids the model may return. Text fields go through Safe so newlines or semicolons in stored
    /// data cannot break this layout.
    /// </summary>
    private static string BuildResolutionPrompt(
        InvoiceDraftIntent intent,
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
        if (customerCandidates.Count == 0) builder.AppendLine("(keine)");
        else foreach (var c in customerCandidates)
            builder.AppendLine($"id={c.Customer.Id}; nr={Safe(c.Customer.CustomerNo)}; name={Safe(c.Customer.Name)}; kontakt={Safe(c.Customer.ContactPerson)}; ort={Safe(c.Customer.City)}");

        builder.AppendLine();
        builder.AppendLine("POSITIONEN UND PRODUKTKANDIDATEN:");
        foreach (var set in productCandidates)
        {
            // The index printed here is the ProductCandidateSet.Index that BuildLines later maps
            // back to intent.Items. A missing quantity is shown as 1, matching ClampQuantity's
            // default.
            builder.AppendLine($"Position index={set.Index}; Anfrage={Safe(set.Intent.Query)}; Menge={set.Intent.Quantity?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "1"}");
            if (set.Candidates.Count == 0)
            {
                builder.AppendLine("  (keine Kandidaten)");
                continue;
            }
            foreach (var candidate in set.Candidates)
            {
                var p = candidate.Product;
                builder.AppendLine($"  id={p.Id}; art={Safe(p.Sku)}; name={Safe(p.NameDe)}; einheit={Safe(p.Unit)}; preis={p.UnitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }
        }

        builder.AppendLine();
        builder.AppendLine($"Dokumentsprache: {language}");
        builder.AppendLine("Zielschema:");
        builder.AppendLine(ResolutionSchema);
        builder.AppendLine("Gib für jede Position genau einen items-Eintrag mit demselben index zurück.");
        builder.AppendLine("/no_think");
        return builder.ToString();
    }

    /// <summary>
    /// Gives the model its own faulty output together with the target schema, asking only for
    /// reformatting.
    /// </summary>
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

    /// <summary>
    /// Extracts the outermost braces, parses them and requires an object root. JsonExceptions
    /// accepted by the policy filter are turned into InvalidDataException, which is what triggers
    /// the one retry in CreateProposalAsync; other exceptions pass through unchanged.
    /// </summary>
    private static T ParseResult<T>(string raw, Func<JsonElement, T> parser)
    {
        var json = ExtractJsonObject(raw);
        try
        {
            // The document is disposed when this method returns, so the parsers copy values into
            // records instead of keeping JsonElements.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(AppText.T("InvoiceAiErrorJsonObjectMissing"));
            return parser(document.RootElement);
        }
        catch (JsonException ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Warning("Invoice draft assistant produced malformed JSON: " + ex.Message);
            throw new InvalidDataException(AppText.T("InvoiceAiErrorStructuredJsonMissing"), ex);
        }
    }

    /// <summary>
    /// A missing or non-array items property gives an empty list, which CreateProposalAsync
    /// rejects. Non-object entries and entries without both query and freeText are skipped.
    /// </summary>
    private static InvoiceDraftIntent ParseIntent(JsonElement root)
    {
        var items = new List<InvoiceDraftIntentItem>();
        if (TryGetProperty(root, "items", out var rawItems) && rawItems.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in rawItems.EnumerateArray().Take(MaxRequestedItems))
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                var query = ReadString(element, "query");
                var freeText = ReadString(element, "freeText");
                if (string.IsNullOrWhiteSpace(query) && string.IsNullOrWhiteSpace(freeText)) continue;
                items.Add(new InvoiceDraftIntentItem(
                    query,
                    freeText,
                    ReadString(element, "description"),
                    ReadDecimal(element, "quantity"),
                    ReadString(element, "unit"),
                    ReadDecimal(element, "unitPrice"),
                    ReadDecimal(element, "discountPercent")));
            }
        }

        return new InvoiceDraftIntent(
            ReadString(root, "customerQuery"),
            ReadInt(root, "paymentTermsDays"),
            ReadDate(root, "dueDate"),
            ReadString(root, "notes"),
            ReadDecimal(root, "globalDiscountPercent"),
            items);
    }

    /// <summary>
    /// A missing index becomes -1, which BuildLines filters out; product and customer ids of zero
    /// or less become null, meaning no match.
    /// </summary>
    private static InvoiceDraftResolution ParseResolution(JsonElement root)
    {
        var items = new List<InvoiceDraftResolutionItem>();
        if (TryGetProperty(root, "items", out var rawItems) && rawItems.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in rawItems.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                var index = ReadInt(element, "index") ?? -1;
                var productId = ReadInt(element, "productId");
                items.Add(new InvoiceDraftResolutionItem(index, productId is > 0 ? productId : null));
            }
        }

        var customerId = ReadInt(root, "customerId");
        return new InvoiceDraftResolution(customerId is > 0 ? customerId : null, items);
    }

    /// <summary>
    /// Removes &lt;think&gt; blocks non-greedily across lines, strips code fences, and keeps
    /// everything from the first '{' to the last '}'. Example: a reply with a leading phrase before
    /// {"a":1} and trailing text after it gives {"a":1}.
    /// </summary>
    private static string ExtractJsonObject(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new InvalidDataException(AppText.T("InvoiceAiErrorEmptyResponse"));

        var cleaned = Regex.Replace(raw, @"<think>.*?</think>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Trim()
            .Replace("```json", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("```", string.Empty, StringComparison.Ordinal)
            .Trim();
        var start = cleaned.IndexOf('{');
        var end = cleaned.LastIndexOf('}');
        if (start < 0 || end <= start)
            throw new InvalidDataException(AppText.T("InvoiceAiErrorStructuredJsonMissing"));
        return cleaned[start..(end + 1)];
    }

    /// <summary>
    /// Matches names case-insensitively, and the first matching property wins, so "Items" and
    /// "items" are both accepted.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            value = property.Value;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Missing or null values give an empty string; numbers and other non-string values are
    /// returned as their JSON text, trimmed.
    /// </summary>
    private static string ReadString(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return string.Empty;
        return value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : value.ToString().Trim();
    }

    /// <summary>
    /// Accepts JSON numbers within Int32 range and integer strings such as "20"; 20.5 fails both
    /// checks and gives null.
    /// </summary>
    private static int? ReadInt(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var intValue))
            return intValue;
        return int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out intValue) ? intValue : null;
    }

    /// <summary>
    /// JSON numbers are read directly; strings and other kinds are handed to
    /// AssistantNumberText.Parse unless they are blank.
    /// </summary>
    private static decimal? ReadDecimal(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var numeric)) return numeric;
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : AssistantNumberText.Parse(text);
    }

    /// <summary>
    /// Only exact yyyy-MM-dd text is accepted; any other format gives null, and ResolveDueDate
    /// falls back to terms or the form's date.
    /// </summary>
    private static DateOnly? ReadDate(JsonElement root, string name)
    {
        var text = ReadString(root, name);
        return DateOnly.TryParseExact(text, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var date) ? date : null;
    }

    /// <summary>
    /// Replaces each run of CR, LF or semicolons with one space; a null becomes an empty string.
    /// </summary>
    private static string Safe(string value)
        => Regex.Replace(value ?? string.Empty, @"[\r\n;]+", " ").Trim();

    /// <summary>
    /// Result of the first model call; the order of Items fixes both the candidate set indexes and
    /// the order of the output lines.
    /// </summary>
    private sealed record InvoiceDraftIntent(
        string CustomerQuery,
        int? PaymentTermsDays,
        DateOnly? DueDate,
        string Notes,
        decimal? GlobalDiscountPercent,
        IReadOnlyList<InvoiceDraftIntentItem> Items);

    private sealed record InvoiceDraftIntentItem(
        string Query,
        string FreeText,
        string Description,
        decimal? Quantity,
        string Unit,
        decimal? UnitPrice,
        decimal? DiscountPercent);

    private sealed record InvoiceDraftResolution(
        int? CustomerId,
        IReadOnlyList<InvoiceDraftResolutionItem> Items);

    /// <summary>
    /// An Index of -1 marks an entry whose index was missing; a null ProductId means the model
    /// picked no product.
    /// </summary>
    private sealed record InvoiceDraftResolutionItem(int Index, int? ProductId);

    /// <summary>
    /// Score comes from Similarity and is always above 0 once filtered.
    /// </summary>
    private sealed record ScoredCustomer(Customer Customer, double Score);

    private sealed record ScoredProduct(Product Product, double Score);

    /// <summary>
    /// Ties an item's position, its parsed request and its ranked product candidates together for
    /// the resolution prompt and for BuildLines.
    /// </summary>
    private sealed record ProductCandidateSet(
        int Index,
        InvoiceDraftIntentItem Intent,
        IReadOnlyList<ScoredProduct> Candidates);
}
