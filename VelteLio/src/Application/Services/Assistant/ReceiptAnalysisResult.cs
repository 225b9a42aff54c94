/*
 * Immutable record of values read from a receipt; every field is nullable, so a value not found
 * stays null.
 */
using System;
using System.Collections.Generic;
using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant;

internal sealed record ReceiptAnalysisResult(DateOnly? Date, string? Counterparty, string? Description, FinancialCategory? Category, decimal? Amount, decimal? VatRate, decimal? VatAmount, IReadOnlyList<ReceiptAnalysisEvidence>? Evidence = null);
