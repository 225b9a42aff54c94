using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VelteLio.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace VelteLio.Application.Services;

/// <summary>
/// Defines the stable print geometry used by QR-Faktura 2.0 documents.
///
/// These values deliberately leave the Swiss payment part at the bottom of page 1
/// untouched. Company names, addresses and explanatory items follow this grid so
/// that they do not appear as moving text in the QR-Rechnungsteil.
/// </summary>
public static class PdfLayoutPolicy
{
    public const float InvoiceTitleWidth = 240;
    public const float QuoteTitleWidth = 240;
    public const float DunningTitleWidth = 245;
    public const float FinancialReportTitleWidth = 280;

    /// <summary>
    /// Stops the continuously shrinking numbering square at the same normal font size as the
    /// status and amount text.
    /// </summary>
    public const float DocumentTitleMaximumFontSize = 16f;

    public const float DocumentTitleMinimumFontSize = 10;

    public const float PositionUnitColumnWidth = 48;

    /// <summary>
    /// The GUI table uses 9 px row text. QuestPDF points and CSS pixels are not the same
    /// size: 9 pt = 12 px. The PDF therefore keeps the same font scale as print previews.
    /// </summary>
    public const float PositionBodyFontSize = 9;

    /// <summary>
    /// Single-line reduction target for units such as <c>Stk.</c>, <c>kg</c> or <c>Std.</c>.
    /// This is deliberately readable and never multiline.
    /// </summary>
    public const float PositionUnitMinimumFontSize = 6;

    public const int PositionUnitMaxLength = 11;

    /// <summary>
    /// SVG scale for the recognisable QR-Faktura mark. The upstream mark has a transparent
    /// frame, so the rasterised 102×34 pt asset is not meaningfully enlarged.
    /// </summary>
    public const float LogoWidth = 102;

    /// <summary>QuestPDF display height; the square transparent SVG frame uses the full wordmark height.</summary>
    public const float LogoHeight = 34;

    // Keep enough room for six German/French digits before the decimal marker in
    // a 9 pt invoice table. A 70 pt cell allowed legal amounts such as
    // `1 000 000.00 CHF` to touch the cell's right edge.
    public const float PositionUnitPriceColumnWidth = 92f;
    public const float PositionTotalAmountColumnWidth = 100f;

    /// <summary>Width for the right-aligned amount cells in document total blocks.</summary>
    public const float SummaryAmountColumnWidth = 135f;

    /// <summary>Small numeric breathing space before an amount cell's right padding edge.</summary>
    public const float AmountRightEdgeInset = 5f;

    /// <summary>Rounded-background inset; matching reserve makes longest totals curve-safe.</summary>
    public const float SummaryContentPadding = 8f;
    public const float DunningAmountColumnWidth = 150f;
    public const float FinancialReportAmountColumnWidth = 128f;

    /// <summary>
    /// Main area above the Swiss QR part.
    /// </summary>
    public const float FirstPageTopBlockHeight = 250;

    /// <summary>Fixed header height excluding its generous 20 pt top padding and resulting bottom gap.</summary>
    public const float FirstPageHeaderHeight = 78;

    public const float PageHorizontalMargin = 28;
    public const float PageTopMargin = 20;
    public const float PageBottomMargin = 22;

    internal const float DunningFinalBlockMinimumHeight = 185;
    internal const float FinancialSectionMinimumHeight = 78;
    internal const float FinancialTableSectionMinimumHeight = 118;
    internal const float FinancialCompactBlockMinimumHeight = 92;

    /// <summary>
    /// QuestPDF trims a normal string inside layout cells. Typography deliberately
    /// prevents wrapping, so uses U+00A0 instead of an ASCII space when a fixed-size
    /// title contains more than one adjacent word.
    /// </summary>
    private const char NonBreakingSpace = '\u00A0';

    /// <summary>
    /// Replaces the ASCII hyphen so the renderer cannot place a line break
    /// opportunity inside a title (for example <c>QRF-0001</c>).
    /// </summary>
    private const char NonBreakingHyphen = '‑';

    /// <summary>
    /// Fits the title on one line: the font size is computed from the estimated width, and
    /// ScaleToFit shrinks it further if the estimate is too narrow. The fixed height is 1.35 times
    /// the maximum size, so the row height does not change with the title length.
    /// </summary>
    internal static void DocumentTitle(IContainer container, string value, float availableWidth,
        float maximumFontSize, float minimumFontSize, string color)
    {
        var title = PrepareSingleLineTitle(value);
        var fontSize = CalculateDocumentTitleFontSize(title, availableWidth, maximumFontSize, minimumFontSize);

        container
            .Height(maximumFontSize * 1.35f)
            .AlignMiddle()
            .AlignRight()
            .ScaleToFit()
            .Text(title)
            .Bold()
            .FontSize(fontSize)
            .FontColor(color);
    }

    /// <summary>
    /// Collapses each run of whitespace into one U+00A0, drops leading whitespace, turns ASCII
    /// hyphens into U+2011 and upper-cases the result with the invariant culture. Null, empty or
    /// all-whitespace input returns an empty string.
    /// </summary>
    public static string PrepareSingleLineTitle(string? value)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized))
            return string.Empty;

        var title = new StringBuilder(normalized.Length);
        var pendingSpace = false;

        foreach (var character in normalized)
        {
            if (char.IsWhiteSpace(character))
            {
                // Sets the pending space only once a character has been written, so leading
                // whitespace never becomes a non-breaking space.
                pendingSpace = title.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                title.Append(NonBreakingSpace);
                pendingSpace = false;
            }

            title.Append(character == '-' ? NonBreakingHyphen : character);
        }

        return title.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Throws when the maximum size, the available width or the minimum size is not positive, or
    /// when the minimum is larger than the maximum. Empty titles get the maximum size.
    /// </summary>
    public static float CalculateDocumentTitleFontSize(string? value, float availableWidth,
        float maximumFontSize, float minimumFontSize)
    {
        if (maximumFontSize <= 0) throw new ArgumentOutOfRangeException(nameof(maximumFontSize));
        if (minimumFontSize <= 0 || minimumFontSize > maximumFontSize)
            throw new ArgumentOutOfRangeException(nameof(minimumFontSize));
        if (availableWidth <= 0) throw new ArgumentOutOfRangeException(nameof(availableWidth));

        var normalized = PrepareSingleLineTitle(value);
        if (normalized.Length == 0) return maximumFontSize;

        // The width is measured on the upper-cased title, so this matches what DocumentTitle
        // renders.
        var widthInEm = normalized.Sum(CharacterWidthInEm);
        if (widthInEm <= 0) return maximumFontSize;

        // A right bearing safety margin keeps title glyphs from touching the
        // container's right edge even after font fallback or rounding.
        const float rightBearingSafetyMargin = 5;
        // Example: a width of 240 and 20 em give (240 - 5) / 20 = 11.75, which is already on a
        // 0.25 step. Rounding down to quarter points never goes above the width that fits, unless
        // the clamp forces the minimum size.
        return MathF.Floor(Math.Clamp(
            (availableWidth - rightBearingSafetyMargin) / widthInEm,
            minimumFontSize, maximumFontSize) * 4) / 4;
    }

    public static float EstimateTitleWidth(string? value, float fontSize) =>
        PrepareSingleLineTitle(value).Sum(CharacterWidthInEm) * fontSize;

    /// <summary>
    /// Unlike the title version, this does not upper-case or replace spaces. The caller passes the
    /// text as it will be drawn, and the maximum size is not checked to be positive.
    /// </summary>
    public static float CalculateSingleLineFontSize(string value, float availableWidth,
        float maximumFontSize, float minimumFontSize)
    {
        if (minimumFontSize <= 0 || minimumFontSize > maximumFontSize)
            throw new ArgumentOutOfRangeException(nameof(minimumFontSize));
        if (availableWidth <= 0) throw new ArgumentOutOfRangeException(nameof(availableWidth));

        var widthInEm = (value?.Trim() ?? string.Empty).Sum(CharacterWidthInEm);
        if (widthInEm <= 0) return maximumFontSize;

        // Checked against Liberation Sans/DejaVu for digits, spaces, letters, flat caron glyphs
        // and the period; one 0.25 pt safety scalar is kept at the actual PDF text size.
        const float rightBearingSafetyMargin = 1f;
        // Example: a 38 pt unit width and "Stk." (0.66 + 0.56 + 0.34 + 0.34 = 1.9 em) give 37 /
        // 1.9 ≈ 19.47. This is clamped to 9 and rounded down to 9.
        return MathF.Floor(Math.Clamp((availableWidth - rightBearingSafetyMargin) / widthInEm,
            minimumFontSize, maximumFontSize) * 4) / 4;
    }

    internal static void PositionUnitCell(IContainer container, string? unit)
    {
        // Only ASCII spaces become U+00A0, so a unit with several words stays on one line.
        var normalizedUnit = (unit ?? string.Empty).Trim().Replace(' ', NonBreakingSpace);
        // 38 pt is the 48 pt unit column minus room for cell padding. The estimate is measured on
        // this width and not on PositionUnitColumnWidth.
        var fontSize = CalculateSingleLineFontSize(
            normalizedUnit, 38f, PositionBodyFontSize,
            PositionUnitMinimumFontSize);

        // The height of 1.25 times the body size keeps unit cells in line with 9 pt rows.
        // ScaleToFit covers units that are still too wide at the 6 pt minimum.
        container
            .Height(PositionBodyFontSize * 1.25f)
            .ScaleToFit()
            .Text(normalizedUnit)
            .FontSize(fontSize);
    }

    /// <summary>
    /// The currency comes first and is joined by U+00A0, so the code and the amount cannot wrap
    /// apart. A blank currency gives just the number. Digit grouping follows
    /// AppText.CurrentCulture.
    /// </summary>
    public static string FormatMoney(decimal value, string currency)
    {
        var normalizedCurrency = string.IsNullOrWhiteSpace(currency) ? string.Empty : currency.Trim();
        var number = value.ToString("N2", AppText.CurrentCulture);
        return normalizedCurrency.Length == 0 ? number : $"{normalizedCurrency}{NonBreakingSpace}{number}";
    }

    /// <summary>
    /// Splits an already normalised free-text payload before it is passed to a PDF container.
    /// <c>RelativeItem</c> cells are intentionally not breakable, so this must run before
    /// QuestPDF layout. Chunks are therefore bounded in characters rather than rendered lines,
    /// and a very short final word chunk is rebalanced without exceeding the preferred limit.
    /// </summary>
    public static IReadOnlyList<string> SplitPlainTextForPaging(
        string? value,
        int preferredMaximumCharacters = 600,
        int minimumTailCharacters = 180)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized))
            return Array.Empty<string>();
        if (preferredMaximumCharacters < 40)
            throw new ArgumentOutOfRangeException(nameof(preferredMaximumCharacters));
        if (minimumTailCharacters < 1 || minimumTailCharacters >= preferredMaximumCharacters)
            throw new ArgumentOutOfRangeException(nameof(minimumTailCharacters));

        // A null separator array splits on any whitespace, so line breaks and tabs in the text are
        // flattened to single spaces when the chunks are joined.
        var words = normalized.Split(
            (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var chunks = new List<List<string>>();
        var current = new List<string>();
        var currentLength = 0;

        foreach (var word in words)
        {
            var separatorLength = current.Count == 0 ? 0 : 1;
            var nextLength = word.Length + separatorLength;
            // A single word longer than the limit still becomes its own chunk. The limit is
            // preferred, not strict.
            if (current.Count > 0 && currentLength + nextLength > preferredMaximumCharacters)
            {
                chunks.Add(current);
                current = [];
                currentLength = 0;
                // The first word of a new chunk carries no separator, so the length is reset to
                // the bare word length.
                nextLength = word.Length;
            }

            current.Add(word);
            currentLength += nextLength;
        }

        if (current.Count > 0)
            chunks.Add(current);

        BalanceLastWordChunk(chunks, minimumTailCharacters);

        return chunks.Select(chunk => string.Join(' ', chunk)).ToList();
    }

    /// <summary>
    /// Moves trailing words from the second-to-last chunk to the last one until the last one
    /// reaches the minimum tail. A move is refused if it would leave the previous chunk below that
    /// minimum. If the tail is still too short, it is merged back into the previous chunk, which
    /// can then exceed the preferred maximum.
    /// </summary>
    private static void BalanceLastWordChunk(
        List<List<string>> chunks,
        int minimumTailCharacters)
    {
        if (chunks.Count < 2)
            return;

        var previousIndex = chunks.Count - 2;
        var lastIndex = chunks.Count - 1;
        var previous = chunks[previousIndex];
        var last = chunks[lastIndex];

        while (ChunkLength(last) < minimumTailCharacters)
        {
            if (previous.Count <= 1)
                break;

            var moveIndex = previous.Count - 1;
            var move = previous[moveIndex];
            // The extra 1 is the space that separated the moved word.
            var previousLengthAfterMove = ChunkLength(previous) - move.Length - 1;
            if (previousLengthAfterMove < minimumTailCharacters)
                break;

            previous.RemoveAt(moveIndex);
            last.Insert(0, move);
        }

        if (ChunkLength(last) >= minimumTailCharacters)
            return;

        previous.AddRange(last);
        chunks.RemoveAt(lastIndex);
    }

    private static int ChunkLength(IReadOnlyList<string> words)
    {
        // Counts the words plus one space between each pair, which matches the string.Join(' ')
        // output.
        return words.Sum(word => word.Length) + Math.Max(0, words.Count - 1);
    }

    public readonly record struct RecipientAddressBoundsMm(
        float X,
        float Y,
        float Width,
        float Height);

    /// <summary>
    /// Fixed recipient address area in millimetres from the top-left page corner,
    /// either on the left or on the right side of the page.
    /// </summary>
    public static RecipientAddressBoundsMm GetRecipientAddressBounds(
        RecipientAddressPosition position)
    {
        // The height reuses PageHorizontalMargin (28), read here as millimetres. Both sides share
        // Y = 50 mm and a width of 84 mm and differ only in X.
        return position == RecipientAddressPosition.Left
            ? new(18, 50, 84, PageHorizontalMargin)
            : new(115, 50, 84, PageHorizontalMargin);
    }

    /// <summary>
    /// Example: 50 mm × 72 / 25.4 ≈ 141.7 pt.
    /// </summary>
    public static float MillimetresToPoints(float millimetres) => millimetres * 72 / 25.4f;

    internal static void RecipientAddress(IContainer container, RecipientAddressPosition position,
        Customer customer)
    {
        var bounds = GetRecipientAddressBounds(position);

        container
            .PaddingLeft(MillimetresToPoints(bounds.X), Unit.Point)
            .PaddingTop(MillimetresToPoints(bounds.Y) - PageTopMargin, Unit.Point)
            .Element(addressArea => addressArea
                .Width(MillimetresToPoints(bounds.Width))
                .Height(MillimetresToPoints(bounds.Height))
                .AlignMiddle()
                .DefaultTextStyle(style => style.FontSize(9).LineHeight(1.05f))
                .Column(column =>
                {
                    column.Item().Text(customer.Name).SemiBold();
                    if (!string.IsNullOrWhiteSpace(customer.ContactPerson))
                        column.Item().Text(customer.ContactPerson);
                    column.Item().Text(string.Join(" ", new[] { customer.Street, customer.HouseNo }
                        .Where(value => !string.IsNullOrWhiteSpace(value))));
                    column.Item().Text(string.Join(" ", new[] { customer.PostalCode, customer.City }
                        .Where(value => !string.IsNullOrWhiteSpace(value))));

                    var countryLine = GetRecipientCountryLine(customer.CountryCode);
                    if (countryLine is not null)
                        column.Item().Text(countryLine);
                }));
    }

    /// <summary>
    /// Swiss addresses print no country line, whatever the letter case. Any other non-blank code is
    /// printed trimmed, as given.
    /// </summary>
    internal static string? GetRecipientCountryLine(string? countryCode)
    {
        var normalized = countryCode?.Trim();
        return string.IsNullOrWhiteSpace(normalized)
            || string.Equals(normalized, "CH", StringComparison.OrdinalIgnoreCase)
            ? null
            : normalized;
    }

    /// <summary>
    /// Applies the page margins itself, for callers whose footer slot spans the full page width.
    /// </summary>
    internal static void PageFooterWithMargins(IContainer container, CompanyProfile company, string? additionalText = null)
    {
        container
            .PaddingHorizontal(PageHorizontalMargin, Unit.Point)
            .PaddingBottom(PageBottomMargin, Unit.Point)
            .Element(c => PageFooter(c, company, additionalText));
    }

    internal static void PageFooter(IContainer container, CompanyProfile company, string? additionalText = null)
    {
        var left = string.Join(" · ", new[]
            {
                company.CompanyName,
                string.Join(" ", new[] { company.PostalCode, company.City }.Where(x => !string.IsNullOrWhiteSpace(x)))
            }
        .Where(x => !string.IsNullOrWhiteSpace(x)));

        var leftText = string.IsNullOrWhiteSpace(additionalText)
            ? left
            : $"{left} · {additionalText}";

        // A single space keeps the fixed-height text cell from getting an empty string when no
        // company name, place or extra text exists.
        if (string.IsNullOrWhiteSpace(leftText))
            leftText = " ";

        container
            .BorderTop(0.5f)
            .BorderColor(Colors.Grey.Lighten3)
            .PaddingTop(6)
            .Row(row =>
            {
                // ScaleToFit in a 10 pt high relative cell shrinks long company lines instead of
                // wrapping them. The page counter sits in an auto-width cell, so it is never
                // squeezed.
                row.RelativeItem()
                    .Height(10)
                    .ScaleToFit()
                    .Text(leftText)
                    .FontSize(7)
                    .FontColor(Colors.Grey.Darken1);

                row.AutoItem()
                    .PaddingLeft(12)
                    .DefaultTextStyle(style => style.FontSize(7).FontColor(Colors.Grey.Darken1))
                    .Text(text =>
                {
                    text.CurrentPageNumber();
                    text.Span(" / ");
                    text.TotalPages();
                });
            });
    }

    /// <summary>
    /// Approximates proportional text width in em units. This is intentionally wider than
    /// the real AFM averages for punctuation and capitals, while the 0.25 pt rounding scalar
    /// adds a further guard against renderer/font-version drift.
    /// </summary>
    private static float CharacterWidthInEm(char character) => character switch
    {
        ' ' or '\u00A0' => 0.34f,
        '!' or '\'' or ',' or '-' or '.' or ':' or ';' or '|' or '‑' or '’' => 0.34f,
        '(' or ')' or '1' or 'I' or 'J' or 'L' or '[' or ']' => 0.38f,
        'i' or 'j' or 'l' => 0.24f,
        'f' or 'r' or 't' => 0.34f,
        '%' or '&' or '@' or 'M' or 'W' => 0.9f,
        _ when char.IsDigit(character) => 0.58f,
        _ when char.IsUpper(character) => 0.66f,
        _ => 0.56f
    };
}
