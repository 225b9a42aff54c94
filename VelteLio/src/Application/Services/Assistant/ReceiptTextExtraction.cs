/*
 * Pairs a receipt's full text with its list of positioned text blocks.
 */
using System.Collections.Generic;

namespace VelteLio.Application.Services.Assistant;

internal sealed record ReceiptTextExtraction(string Text, IReadOnlyList<ReceiptTextBlock> Blocks);
