/*
 * Pairs a generic line value with a description string and a continuation flag.
 */
namespace VelteLio.Application.Services;

internal sealed record PdfPositionPart<TLine>(TLine Line, string Description, bool IsContinuation);
