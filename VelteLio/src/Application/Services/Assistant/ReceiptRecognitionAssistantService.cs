/*
 * Declares receipt-analysis records: staged progress with item counts, and per-field evidence
 * giving page, bounds, confidence and source text.
 */
using System.Drawing;

namespace VelteLio.Application.Services.Assistant;

internal sealed record ReceiptAnalysisProgress(int Percentage, ReceiptAnalysisStage Stage, int CurrentItem = 0, int TotalItems = 0);

internal sealed record ReceiptAnalysisEvidence(ReceiptAnalysisField Field, int PageIndex, RectangleF Bounds, float Confidence, string SourceText);
