/*
 * Builds a four-colour PDF palette from one chosen colour, plus the contrast arithmetic behind it.
 * Create normalizes the input and returns fixed library colours for one specific value; otherwise
 * it derives accent, strong and background shades. Every helper passes colours as hex strings and
 * converts them through the private Rgb struct, and contrast is always measured against white.
 */
using System.Globalization;
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public static class PdfColorPaletteFactory
{
    public static PdfColorPalette Create(string selectedColor)
    {
        var normalized = PdfThemeColor.NormalizeOrDefault(selectedColor);
        // Only this exact normalized value, compared ignoring case, skips the derived palette.
        if (string.Equals(normalized, "#1565C0", StringComparison.OrdinalIgnoreCase))
        {
            return new PdfColorPalette(
                Accent: QuestPDF.Helpers.Colors.Blue.Darken3,
                Strong: QuestPDF.Helpers.Colors.Blue.Darken4,
                Background: QuestPDF.Helpers.Colors.Blue.Lighten5,
                SoftBackground: QuestPDF.Helpers.Colors.Indigo.Lighten5);
        }

        // The accent must reach 4.5:1 against white; the ink starts at 72% of each accent channel
        // and is pushed to 7:1, so it is never lighter than the accent.
        var primary = EnsureContrastOnWhite(normalized, minimumRatio: 4.5);
        var ink = EnsureContrastOnWhite(Darken(primary, 0.72), minimumRatio: 7.0);
        return new PdfColorPalette(
            Accent: primary,
            Strong: ink,
            Background: BlendWithWhite(primary, whiteShare: 0.90),
            SoftBackground: BlendWithWhite(primary, whiteShare: 0.94));
    }

    public static double ContrastRatio(string foreground, string background)
    {
        var foregroundLuminance = RelativeLuminance(Parse(foreground));
        var backgroundLuminance = RelativeLuminance(Parse(background));
        var lighter = Math.Max(foregroundLuminance, backgroundLuminance);
        var darker = Math.Min(foregroundLuminance, backgroundLuminance);
        // The 0.05 offsets keep the ratio finite for black: white against black gives (1 + 0.05) /
        // (0 + 0.05) = 21, and argument order does not matter.
        return (lighter + 0.05) / (darker + 0.05);
    }

    private static string EnsureContrastOnWhite(string color, double minimumRatio)
    {
        var candidate = Parse(color);
        var white = new Rgb(255, 255, 255);
        // Each pass scales every channel by 0.9; after 32 passes the loop stops even if the ratio
        // is still short of minimumRatio.
        for (var i = 0; i < 32 && ContrastRatio(ToHex(candidate), ToHex(white)) < minimumRatio; i++)
        {
            candidate = Scale(candidate, 0.9);
        }

        return ToHex(candidate);
    }

    private static string Darken(string color, double factor)
        => ToHex(Scale(Parse(color), factor));

    private static string BlendWithWhite(string color, double whiteShare)
    {
        var source = Parse(color);
        var normalizedWhite = Math.Clamp(whiteShare, 0.0, 1.0);
        return ToHex(
            new Rgb(
                Red: BlendChannel(source.Red, 255, normalizedWhite),
                Green: BlendChannel(source.Green, 255, normalizedWhite),
                Blue: BlendChannel(source.Blue, 255, normalizedWhite)));
    }

    /// <summary>
    /// Example: source 0 with share 0.90 gives 255 * 0.90 = 229.5, rounded away from zero to 230.
    /// </summary>
    private static int BlendChannel(int source, int target, double targetShare)
        => (int)Math.Round(source * (1.0 - targetShare) + target * targetShare, MidpointRounding.AwayFromZero);

    private static Rgb Scale(Rgb color, double factor) => new(
        ClampChannel(color.Red * factor),
        ClampChannel(color.Green * factor),
        ClampChannel(color.Blue * factor));

    /// <summary>
    /// Clamping before rounding keeps each channel within 0..255, so ToHex writes two hex digits
    /// per channel.
    /// </summary>
    private static int ClampChannel(double value)
        => (int)Math.Round(Math.Clamp(value, 0.0, 255.0), MidpointRounding.AwayFromZero);

    private static Rgb Parse(string color)
    {
        // Fixed offsets read three two-character hex pairs after the first character, so this
        // relies on the normalized string having that shape.
        var normalized = PdfThemeColor.NormalizeOrDefault(color);
        return new Rgb(
            Red: int.Parse(normalized.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            Green: int.Parse(normalized.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            Blue: int.Parse(normalized.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    private static string ToHex(Rgb color) => $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

    private static double RelativeLuminance(Rgb color)
    {
        static double Linearize(int channel)
        {
            var normalized = channel / 255.0;
            return normalized <= 0.04045
                ? normalized / 12.92
                : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }

        // The sum runs from 0 for black to 1 for white.
        return 0.2126 * Linearize(color.Red) +
               0.7152 * Linearize(color.Green) +
               0.0722 * Linearize(color.Blue);
    }

    private readonly record struct Rgb(int Red, int Green, int Blue);
}
