/*
 * One piece of receipt text, with its page index, bounding rectangle and confidence.
 */
using System.Drawing;

namespace VelteLio.Application.Services.Assistant;

internal sealed record ReceiptTextBlock(string Text, int PageIndex, RectangleF Bounds, float Confidence);
