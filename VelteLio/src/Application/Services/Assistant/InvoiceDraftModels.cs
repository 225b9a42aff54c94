/*
 * Immutable records holding a proposed invoice: a customer reference, due date, notes and lines
 * with quantity, price, discount and VAT values.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Both customer fields are nullable, and nothing here requires either to be set.
/// </summary>
internal sealed record InvoiceDraftProposal(
	int? CustomerId,
	string? CustomerQuery,
	DateOnly DueDate,
	string Notes,
	IReadOnlyList<InvoiceDraftLineProposal> Lines);

/// <summary>
/// ProductId may be null, while SourceQuery is always required.
/// </summary>
internal sealed record InvoiceDraftLineProposal(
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
