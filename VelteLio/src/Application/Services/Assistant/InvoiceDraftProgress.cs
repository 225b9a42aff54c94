/*
 * Pairs an invoice draft's percentage with its current stage.
 */
namespace VelteLio.Application.Services.Assistant;

internal sealed record InvoiceDraftProgress(int Percentage, InvoiceDraftStage Stage);
