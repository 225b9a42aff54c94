using VelteLio.Domain;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Lines is read-only to callers, but the list behind it is not copied here.
/// </summary>
internal sealed record QuoteAiDraftResult(
    int CustomerId,
    DateOnly ValidUntil,
    string Notes,
    IReadOnlyList<QuoteLine> Lines);
