// Stand-in for QuestPDF: a plain element tree behind the fluent calls. Text is wrapped by measured
// width, blocks are stacked, and content flows onto a new page when one is full. Borders,
// backgrounds, colours and images are kept out of the drawing.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace QuestPDF.Infrastructure;

/// <summary>Inherited text style, horizontal alignment (0 left, 1 centre, 2 right) and shrink-to-fit.</summary>
internal sealed record Ctx(TextStyle Style, int Align, bool Fit, Fonts Fonts);

/// <summary>A drawn piece of text; Field 1 is the page number, 2 the page count.</summary>
internal sealed record Run(float X, float Y, float Size, TextStyle Style, string Text, int Field, float Width);

internal abstract class Element
{
    /// <summary>Draws at (x, y) within width w (a null canvas only measures) and returns the height.</summary>
    public abstract float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w);

    public virtual float Natural(Ctx ctx) => 0;

    /// <summary>Places the element on the pages; by default it is kept whole.</summary>
    public virtual void Flow(Flow flow, Ctx ctx, float x, float w) =>
        flow.Place(Draw(null, ctx, x, 0, w), y => Draw(flow.Page, ctx, x, y, w));
}

internal class Slot : Element, ITableCellContainer
{
    public Element? Child;
    public int Span = 1;

    public T Set<T>(T element) where T : Element => (T)(Child = element);
    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w) => Child?.Draw(canvas, ctx, x, y, w) ?? 0;
    public override float Natural(Ctx ctx) => Child?.Natural(ctx) ?? 0;
    public override void Flow(Flow flow, Ctx ctx, float x, float w) => Child?.Flow(flow, ctx, x, w);
}

internal sealed class Box : Slot
{
    public float L, T, R, B;
    public float? H, W, Ensure;
    public int? Align;
    public bool Whole, Fit;
    public Func<TextStyle, TextStyle>? Style;

    private Ctx Inner(Ctx ctx) => ctx with
    {
        Style = Style?.Invoke(ctx.Style) ?? ctx.Style, Align = Align ?? ctx.Align, Fit = ctx.Fit || Fit
    };

    private float Left(Ctx ctx, float x, float w) =>
        L + (W is { } width ? x + (ctx.Align == 2 ? w - width : ctx.Align == 1 ? (w - width) / 2 : 0) : x);

    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w)
    {
        var height = T + B + base.Draw(canvas, Inner(ctx), Left(ctx, x, w), y + T, (W ?? w) - L - R);
        return H ?? height;
    }

    public override float Natural(Ctx ctx) => W ?? L + R + base.Natural(Inner(ctx));

    public override void Flow(Flow flow, Ctx ctx, float x, float w)
    {
        if (Whole || H is not null)
        {
            flow.Place(Draw(null, ctx, x, 0, w), y => Draw(flow.Page, ctx, x, y, w));
            return;
        }

        if (Ensure is { } space && flow.Bottom - flow.Y < space) flow.NewPage();
        flow.Advance(T);
        base.Flow(flow, Inner(ctx), Left(ctx, x, w), (W ?? w) - L - R);
        flow.Advance(B);
    }
}

internal sealed class ColumnEl : Element
{
    public readonly List<Slot> Items = [];
    public float Gap;

    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w)
    {
        var height = 0f;
        for (var i = 0; i < Items.Count; i++)
            height += (i > 0 ? Gap : 0) + Items[i].Draw(canvas, ctx, x, y + height + (i > 0 ? Gap : 0), w);
        return height;
    }

    public override float Natural(Ctx ctx) => Items.Count == 0 ? 0 : Items.Max(item => item.Natural(ctx));

    public override void Flow(Flow flow, Ctx ctx, float x, float w)
    {
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0) flow.Advance(Gap);
            Items[i].Flow(flow, ctx, x, w);
        }
    }
}

/// <summary>Items of a fixed width (Const), a share of the rest (Rel) or their own width (neither).</summary>
internal sealed class RowEl : Element
{
    public readonly List<(Slot Item, float? Const, float Rel)> Items = [];
    public float Gap;

    private float Width((Slot Item, float? Const, float Rel) item, Ctx ctx) =>
        item.Const ?? (item.Rel > 0 ? 0 : item.Item.Natural(ctx));

    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w)
    {
        var rest = w - Items.Sum(item => Width(item, ctx)) - Gap * Math.Max(0, Items.Count - 1);
        var shares = Items.Sum(item => item.Rel);
        var height = 0f;
        foreach (var item in Items)
        {
            var width = Width(item, ctx) + (item.Rel > 0 ? Math.Max(0, rest) * item.Rel / shares : 0);
            height = Math.Max(height, item.Item.Draw(canvas, ctx, x, y, width));
            x += width + Gap;
        }

        return height;
    }

    public override float Natural(Ctx ctx) =>
        Items.Sum(item => item.Const ?? item.Item.Natural(ctx)) + Gap * Math.Max(0, Items.Count - 1);
}

internal sealed class TableEl : Element
{
    public readonly List<(float? Const, float Rel)> Columns = [];
    public readonly List<Slot> Head = [], Body = [];

    private float[] Widths(float w)
    {
        var rest = w - Columns.Sum(column => column.Const ?? 0);
        var shares = Columns.Sum(column => column.Rel);
        return Columns.Select(column => column.Const ?? Math.Max(0, rest) * column.Rel / shares).ToArray();
    }

    /// <summary>Cells fill the columns from left to right; a cell that does not fit starts the next row.</summary>
    private List<List<(Slot Cell, int Column)>> Rows(List<Slot> cells)
    {
        var rows = new List<List<(Slot, int)>>();
        var column = Columns.Count;
        foreach (var cell in cells)
        {
            if (column + cell.Span > Columns.Count)
            {
                rows.Add([]);
                column = 0;
            }

            rows[^1].Add((cell, column));
            column += cell.Span;
        }

        return rows;
    }

    private static float DrawRow(List<Run>? canvas, Ctx ctx, List<(Slot Cell, int Column)> row, float[] widths, float x, float y) =>
        row.Count == 0 ? 0 : row.Max(item => item.Cell.Draw(canvas, ctx, x + widths.Take(item.Column).Sum(), y,
            widths.Skip(item.Column).Take(item.Cell.Span).Sum()));

    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w)
    {
        var widths = Widths(w);
        var height = 0f;
        foreach (var row in Rows(Head).Concat(Rows(Body)))
            height += DrawRow(canvas, ctx, row, widths, x, y + height);
        return height;
    }

    /// <summary>Rows are kept whole; the header rows repeat on every page the table reaches.</summary>
    public override void Flow(Flow flow, Ctx ctx, float x, float w)
    {
        var widths = Widths(w);
        var head = Rows(Head);
        void Place(List<(Slot, int)> row) =>
            flow.Place(DrawRow(null, ctx, row, widths, x, 0), y => DrawRow(flow.Page, ctx, row, widths, x, y));

        head.ForEach(Place);
        foreach (var row in Rows(Body))
        {
            if (flow.Y + DrawRow(null, ctx, row, widths, x, 0) > flow.Bottom && flow.Y > flow.Top)
            {
                flow.NewPage();
                head.ForEach(Place);
            }

            Place(row);
        }
    }
}

/// <summary>Layers share one area; the primary layer gives the height.</summary>
internal sealed class LayersEl : Element
{
    public readonly Slot Primary = new();
    public readonly List<Slot> Others = [];

    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w)
    {
        var height = Primary.Draw(canvas, ctx, x, y, w);
        Others.ForEach(layer => layer.Draw(canvas, ctx, x, y, w));
        return height;
    }
}

/// <summary>The text elements of an SVG, placed by their coordinates scaled to the available width.</summary>
internal sealed class SvgEl(string markup) : Element
{
    /// <summary>
    /// Only the SVG's text elements become runs, and their text-anchor is ignored, so every text
    /// starts at its x; shapes and paths are not drawn, whereas QuestPDF renders the whole SVG
    /// graphic.
    /// </summary>
    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w)
    {
        var svg = XElement.Parse(markup);
        var box = ((string?)svg.Attribute("viewBox"))?.Split(' ', ',', StringSplitOptions.RemoveEmptyEntries)
            .Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray()
            ?? [0, 0, Number(svg, "width", w), Number(svg, "height", 0)];
        var scale = w / box[2];
        foreach (var text in svg.Descendants().Where(element => element.Name.LocalName == "text"))
        {
            var size = Number(text, "font-size", 10) * scale;
            var style = new TextStyle { Size = size, Bold = (string?)text.Attribute("font-weight") == "bold" }.Over(ctx.Style);
            var value = string.Concat(text.DescendantNodes().OfType<XText>().Select(node => node.Value));
            canvas?.Add(new Run(x + (Number(text, "x", 0) - box[0]) * scale,
                y + (Number(text, "y", 0) - box[1]) * scale - size, size, style, value, 0, 0));
        }

        return box[3] * scale;
    }

    private static float Number(XElement element, string name, float fallback) =>
        Regex.Match((string?)element.Attribute(name) ?? "", @"^-?[\d.]+") is { Success: true } match
            ? float.Parse(match.Value, CultureInfo.InvariantCulture) : fallback;
}

internal sealed class TextEl : Element
{
    public readonly List<TextSpanDescriptor> Spans = [];
    public Func<TextStyle, TextStyle>? Style;

    private sealed record Piece(TextStyle Style, string Text, int Field, float X, float Width);

    private sealed record Line(List<Piece> Pieces, float Width, float Height);

    /// <summary>Breaks at spaces where the next word would pass the width (never under shrink-to-fit)
    /// and at line breaks; under shrink-to-fit the font shrinks until the widest line fits.</summary>
    private List<Line> Lines(Ctx ctx, float w)
    {
        var baseStyle = Style?.Invoke(ctx.Style) ?? ctx.Style;
        var lines = new List<Line>();
        var pieces = new List<Piece>();
        Piece? space = null;
        var x = 0f;
        var height = 0f;

        void Break()
        {
            lines.Add(new Line(pieces, x, height));
            pieces = [];
            space = null;
            x = height = 0;
        }

        void Add(Piece piece)
        {
            if (pieces.Count > 0 && pieces[^1] is var last && last.Style == piece.Style && last.Field + piece.Field == 0)
                pieces[^1] = last with { Text = last.Text + piece.Text, Width = last.Width + piece.Width };
            else
                pieces.Add(piece with { X = x });
            x += piece.Width;
        }

        foreach (var span in Spans)
        {
            var style = span.Style.Over(baseStyle);
            // A span with no size set anywhere falls back to 10 points here, while QuestPDF's
            // default text style uses 12.
            var lineHeight = (style.Size ?? 10) * (style.Height ?? 1.2f);
            height = Math.Max(height, lineHeight);
            foreach (Match token in Regex.Matches(span.Field > 0 ? "99" : span.Text, @"\n|[^\S\n]+|[^\s]+"))
            {
                if (token.Value == "\n")
                {
                    Break();
                    height = lineHeight;
                    continue;
                }

                var piece = new Piece(style, token.Value, span.Field, 0, ctx.Fonts.Width(token.Value, style));
                if (string.IsNullOrWhiteSpace(token.Value))
                {
                    space = pieces.Count > 0 ? piece : null;
                    continue;
                }

                if (!ctx.Fit && pieces.Count > 0 && x + (space?.Width ?? 0) + piece.Width > w)
                {
                    Break();
                    height = lineHeight;
                }

                if (space is not null) Add(space);
                space = null;
                Add(piece);
            }
        }

        Break();
        var scale = ctx.Fit && lines.Count > 0 && lines.Max(line => line.Width) > w ? w / lines.Max(line => line.Width) : 1;
        return scale == 1 ? lines : lines.Select(line => new Line(line.Pieces.Select(piece => piece with
        {
            Style = piece.Style with { Size = (piece.Style.Size ?? 10) * scale }, X = piece.X * scale, Width = piece.Width * scale
        }).ToList(), line.Width * scale, line.Height * scale)).ToList();
    }

    private static void DrawLine(List<Run>? canvas, Ctx ctx, Line line, float x, float y, float w)
    {
        var offset = ctx.Align == 2 ? w - line.Width : ctx.Align == 1 ? (w - line.Width) / 2 : 0;
        foreach (var piece in line.Pieces)
            canvas?.Add(new Run(x + offset + piece.X, y, piece.Style.Size ?? 10, piece.Style, piece.Text, piece.Field, piece.Width));
    }

    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w)
    {
        var height = 0f;
        foreach (var line in Lines(ctx, w))
        {
            DrawLine(canvas, ctx, line, x, y + height, w);
            height += line.Height;
        }

        return height;
    }

    public override float Natural(Ctx ctx) => Lines(ctx with { Fit = true }, float.MaxValue).Max(line => line.Width);

    /// <summary>Lines are placed one by one, so long text goes on over the page end.</summary>
    public override void Flow(Flow flow, Ctx ctx, float x, float w)
    {
        foreach (var line in Lines(ctx, w))
            flow.Place(line.Height, y => DrawLine(flow.Page, ctx, line, x, y, w));
    }
}

/// <summary>The page cursor: content goes from Top down to Bottom, then onto a new page.</summary>
internal sealed class Flow(float top, float bottom)
{
    public readonly List<List<Run>> Pages = [];
    public List<Run> Page = null!;
    public float Y;
    public readonly float Top = top, Bottom = bottom;

    public void NewPage()
    {
        Pages.Add(Page = []);
        Y = Top;
    }

    /// <summary>Space past the page end is dropped; the next block then starts a new page.</summary>
    public void Advance(float height) => Y = Math.Min(Y + height, Bottom);

    /// <summary>A block that does not fit below the cursor moves to a new page, unless the page is empty.</summary>
    public void Place(float height, Action<float> draw)
    {
        // A block taller than an empty page is still drawn and runs past Bottom; QuestPDF instead
        // throws a layout exception for content that can never fit on a page.
        if (Y + height > Bottom + 0.01f && Y > Top) NewPage();
        draw(Y);
        Y += height;
    }
}

/// <summary>The system's TrueType fonts (Arial on Windows, DejaVu Sans elsewhere), else the standard
/// Helvetica; a character that the font lacks is written as '?'.</summary>
internal sealed class Fonts : IDisposable
{
    private static readonly string[] Folders =
        [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts/truetype/dejavu", "/Library/Fonts"];
    private static readonly string[][] Files =
    [
        ["arial.ttf", "DejaVuSans.ttf", "Arial.ttf"], ["arialbd.ttf", "DejaVuSans-Bold.ttf", "Arial Bold.ttf"],
        ["ariali.ttf", "DejaVuSans-Oblique.ttf", "Arial Italic.ttf"], ["arialbi.ttf", "DejaVuSans-BoldOblique.ttf", "Arial Bold Italic.ttf"]
    ];
    private static readonly Standard14Font[] Standard =
        [Standard14Font.Helvetica, Standard14Font.HelveticaBold, Standard14Font.HelveticaOblique, Standard14Font.HelveticaBoldOblique];
    private static readonly Lazy<byte[]?[]> Data = new(() => Files
        .Select(names => names.SelectMany(name => Folders.Select(folder => Path.Combine(folder, name))).FirstOrDefault(File.Exists))
        .Select(path => path is null ? null : File.ReadAllBytes(path)).ToArray());

    private readonly PdfDocumentBuilder _builder = new();
    private readonly PdfDocumentBuilder.AddedFont[] _fonts;
    private readonly PdfPageBuilder _page;
    private readonly Dictionary<(int, char), bool> _known = [];
    private readonly Dictionary<(int, string), float> _widths = [];

    public Fonts()
    {
        _fonts = Add(_builder);
        _page = _builder.AddPage(1, 1);
    }

    private static PdfDocumentBuilder.AddedFont[] Add(PdfDocumentBuilder builder) => Enumerable.Range(0, 4)
        .Select(i => (Data.Value[i] ?? Data.Value[0]) is { } font ? builder.AddTrueTypeFont(font) : builder.AddStandard14Font(Standard[i]))
        .ToArray();

    private static int Index(TextStyle style) => (style.Bold == true ? 1 : 0) + (style.Italic == true ? 2 : 0);

    private string Clean(string text, TextStyle style) => string.Concat(text.Select(character =>
    {
        var key = (Index(style), character);
        if (!_known.TryGetValue(key, out var known))
        {
            try { _page.MeasureText(character.ToString(), 10, new PdfPoint(0, 0), _fonts[key.Item1]); known = true; }
            catch (InvalidOperationException) { known = false; }
            _known[key] = known;
        }

        return known ? character : '?';
    }));

    public float Width(string text, TextStyle style)
    {
        var clean = Clean(text, style);
        var key = (Index(style), clean);
        if (!_widths.TryGetValue(key, out var width))
        {
            var letters = _page.MeasureText(clean, 100, new PdfPoint(0, 0), _fonts[key.Item1]);
            _widths[key] = width = letters.Count == 0 ? 0 : (float)letters[^1].EndBaseLine.X / 100;
        }

        var size = style.Size ?? 10;
        return size * (width + (style.Letter ?? 0) * clean.Length + (style.Word ?? 0) * clean.Count(char.IsWhiteSpace));
    }

    /// <summary>Writes the pages; text runs sit on a baseline one font size below their top.</summary>
    public byte[] Write(IReadOnlyList<(PageSize Size, List<Run> Runs)> pages)
    {
        using var builder = new PdfDocumentBuilder();
        var fonts = Add(builder);
        for (var i = 0; i < pages.Count; i++)
        {
            var (size, runs) = pages[i];
            var page = builder.AddPage(size.Width, size.Height);
            foreach (var run in runs)
            {
                var text = Clean(run.Field switch { 1 => $"{i + 1}", 2 => $"{pages.Count}", _ => run.Text }, run.Style);
                if (text.Length == 0) continue;
                var baseline = size.Height - run.Y - run.Size;
                page.AddText(text, run.Size, new PdfPoint(run.X, baseline), fonts[Index(run.Style)]);
                if (run.Style.Underlined == true)
                    page.DrawLine(new PdfPoint(run.X, baseline - 1), new PdfPoint(run.X + run.Width, baseline - 1), 0.5);
            }
        }

        return builder.Build();
    }

    public void Dispose() => _builder.Dispose();
}
