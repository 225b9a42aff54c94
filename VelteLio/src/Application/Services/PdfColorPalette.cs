/*
 * Holds four colour strings as one immutable value with value equality.
 */
namespace VelteLio.Application.Services;

public sealed record PdfColorPalette(string Accent, string Strong, string Background, string SoftBackground);
