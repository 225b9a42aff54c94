/*
 * Immutable records describe a quote draft: its progress as a percentage and stage, and a proposal
 * whose customer, validity date, notes and lines are held in read-only form.
 */
using VelteLio.Application.Services;
using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant;

internal sealed record QuoteDraftProgress(int Percentage, QuoteDraftStage Stage);

/// <summary>
/// ProductId is nullable, so a proposed line can carry no product reference.
/// </summary>
internal sealed record QuoteDraftLineProposal(
    int? ProductId,
    string SourceQuery,
    string ItemNo,
    string Text,
    string Description,
    decimal Quantity,
    string Unit,
    decimal UnitPrice,
    DiscountType DiscountMode,
    decimal DiscountValue,
    decimal VatRate,
    bool RequiresPriceReview);

/// <summary>
/// CustomerId is nullable, so a proposal can carry no customer reference.
/// </summary>
internal sealed record QuoteDraftProposal(
    int? CustomerId,
    string CustomerQuery,
    DateOnly ValidUntil,
    string Notes,
    IReadOnlyList<QuoteDraftLineProposal> Lines);
