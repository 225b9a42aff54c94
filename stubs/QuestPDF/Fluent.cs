// Stand-in for QuestPDF.Fluent: the document, the page and element descriptors and the container calls.
// Every call adds its element to the container it is made on, whether or not its result is used.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    private readonly Action<IDocumentContainer> _compose;

    private Document(Action<IDocumentContainer> compose) => _compose = compose;

    /// <summary>The content is composed when the PDF is generated.</summary>
    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    internal byte[] Generate()
    {
        var container = new PageList();
        _compose(container);
        using var fonts = new Fonts();
        return fonts.Write(container.Pages.SelectMany(page => page.Layout(fonts)).ToList());
    }

    private sealed class PageList : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = [];

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }
}

public static class DocumentExtensions
{
    /// <summary>
    /// Only a Document made by Create can be generated here; the cast throws for any other
    /// IDocument, whereas QuestPDF composes any class that implements IDocument.
    /// </summary>
    public static byte[] GeneratePdf(this IDocument document) => ((Document)document).Generate();

    public static void GeneratePdf(this IDocument document, string filePath) =>
        File.WriteAllBytes(filePath, document.GeneratePdf());
}

public sealed class PageDescriptor
{
    private PageSize _size = PageSizes.A4;
    private float _left, _top, _right, _bottom;
    private TextStyle _style = new();
    private readonly Slot _content = new(), _footer = new();

    public void Size(PageSize size) => _size = size;
    public void Margin(float value, Unit unit = Unit.Point) => _left = _top = _right = _bottom = value;
    public void MarginHorizontal(float value, Unit unit = Unit.Point) => _left = _right = value;
    public void MarginVertical(float value, Unit unit = Unit.Point) => _top = _bottom = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(_style);
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    /// <summary>Flows the content over as many pages as it needs; the footer goes at the foot of each.</summary>
    internal IEnumerable<(PageSize, List<Run>)> Layout(Fonts fonts)
    {
        var ctx = new Ctx(_style, 0, false, fonts);
        var width = _size.Width - _left - _right;
        var flow = new Flow(_top, _size.Height - _bottom - _footer.Draw(null, ctx, _left, 0, width));
        flow.NewPage();
        _content.Flow(flow, ctx, _left, width);
        foreach (var page in flow.Pages)
        {
            _footer.Draw(page, ctx, _left, flow.Bottom, width);
            yield return (_size, page);
        }
    }
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnEl Element = new();

    public IContainer Item()
    {
        var item = new Slot();
        Element.Items.Add(item);
        return item;
    }

    public void Spacing(float value, Unit unit = Unit.Point) => Element.Gap = value;
}

public sealed class RowDescriptor
{
    internal readonly RowEl Element = new();

    private IContainer Add(float? constant, float relative)
    {
        var item = new Slot();
        Element.Items.Add((item, constant, relative));
        return item;
    }

    public IContainer RelativeItem(float size = 1) => Add(null, size);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(size, 0);
    public IContainer AutoItem() => Add(null, 0);
    public void Spacing(float value, Unit unit = Unit.Point) => Element.Gap = value;
}

public sealed class TableDescriptor
{
    internal readonly TableEl Element = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Element));
    public void Header(Action<TableCellDescriptor> handler) => handler(new(Element.Head));
    public ITableCellContainer Cell() => new TableCellDescriptor(Element.Body).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableEl _table;

    internal TableColumnsDefinitionDescriptor(TableEl table) => _table = table;

    public void ConstantColumn(float width, Unit unit = Unit.Point) => _table.Columns.Add((width, 0));
    public void RelativeColumn(float size = 1) => _table.Columns.Add((null, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;

    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public ITableCellContainer Cell()
    {
        var cell = new Slot();
        _cells.Add(cell);
        return cell;
    }
}

public sealed class LayersDescriptor
{
    internal readonly LayersEl Element = new();

    public IContainer PrimaryLayer() => Element.Primary;

    public IContainer Layer()
    {
        var layer = new Slot();
        Element.Others.Add(layer);
        return layer;
    }
}

public sealed class TextDescriptor
{
    internal readonly TextEl Element = new();

    private TextSpanDescriptor Add(string? text, int field)
    {
        var span = new TextSpanDescriptor(text, field);
        Element.Spans.Add(span);
        return span;
    }

    public TextSpanDescriptor Span(string? text) => Add(text, 0);
    public TextSpanDescriptor CurrentPageNumber() => Add(null, 1);
    public TextSpanDescriptor TotalPages() => Add(null, 2);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Element.Style = handler;
}

/// <summary>Each call changes the span's own style in place.</summary>
public sealed class TextSpanDescriptor
{
    internal readonly string Text;
    internal readonly int Field;
    internal TextStyle Style = new();

    internal TextSpanDescriptor(string? text, int field)
    {
        Text = text ?? string.Empty;
        Field = field;
    }

    private TextSpanDescriptor With(TextStyle style)
    {
        Style = style;
        return this;
    }

    public TextSpanDescriptor Bold() => With(Style with { Bold = true });
    /// <summary>
    /// SemiBold gives full bold here, unlike QuestPDF, which sets a separate semibold font weight.
    /// </summary>
    public TextSpanDescriptor SemiBold() => With(Style with { Bold = true });
    public TextSpanDescriptor Italic() => With(Style with { Italic = true });
    public TextSpanDescriptor Underline() => With(Style with { Underlined = true });
    public TextSpanDescriptor FontSize(float value) => With(Style.FontSize(value));
    public TextSpanDescriptor FontColor(string value) => With(Style.FontColor(value));
    public TextSpanDescriptor LineHeight(float value) => With(Style.LineHeight(value));
}

public sealed class ImageDescriptor
{
    internal ImageDescriptor() { }

    public ImageDescriptor FitArea() => this;
}

public static class ContainerExtensions
{
    private static T Add<T>(IContainer container, T element) where T : Element => ((Slot)container).Set(element);

    private static IContainer Pad(IContainer container, float left, float top, float right, float bottom) =>
        Add(container, new Box { L = left, T = top, R = right, B = bottom });

    public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, value, value, value, value);
    public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, value, 0, value, 0);
    public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, 0, value, 0, value);
    public static IContainer PaddingLeft(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, value, 0, 0, 0);
    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, 0, value, 0, 0);
    public static IContainer PaddingRight(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, 0, 0, value, 0);
    public static IContainer PaddingBottom(this IContainer container, float value, Unit unit = Unit.Point) => Pad(container, 0, 0, 0, value);
    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) => Add(container, new Box { H = value });
    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) => Add(container, new Box { W = value });
    public static IContainer AlignCenter(this IContainer container) => Add(container, new Box { Align = 1 });
    public static IContainer AlignRight(this IContainer container) => Add(container, new Box { Align = 2 });
    public static IContainer ScaleToFit(this IContainer container) => Add(container, new Box { Fit = true });
    public static IContainer ShowEntire(this IContainer container) => Add(container, new Box { Whole = true });
    public static IContainer PreventPageBreak(this IContainer container) => Add(container, new Box { Whole = true });
    public static IContainer EnsureSpace(this IContainer container, float height) => Add(container, new Box { Ensure = height });
    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler) => Add(container, new Box { Style = handler });

    // Vertical alignment, shrinking, borders and backgrounds leave the stacked layout as it is.
    public static IContainer AlignMiddle(this IContainer container) => Add(container, new Box());
    public static IContainer AlignBottom(this IContainer container) => Add(container, new Box());
    public static IContainer Shrink(this IContainer container) => Add(container, new Box());
    public static IContainer Background(this IContainer container, string color) => Add(container, new Box());
    public static IContainer BorderColor(this IContainer container, string color) => Add(container, new Box());
    public static IContainer Border(this IContainer container, float value, Unit unit = Unit.Point) => Add(container, new Box());
    public static IContainer BorderTop(this IContainer container, float value, Unit unit = Unit.Point) => Add(container, new Box());
    public static IContainer BorderBottom(this IContainer container, float value, Unit unit = Unit.Point) => Add(container, new Box());

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, int columns)
    {
        ((Slot)cell).Span = columns;
        return cell;
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        Add(container, column.Element);
        handler(column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        Add(container, row.Element);
        handler(row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        Add(container, table.Element);
        handler(table);
    }

    public static void Layers(this IContainer container, Action<LayersDescriptor> handler)
    {
        var layers = new LayersDescriptor();
        Add(container, layers.Element);
        handler(layers);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        Add(container, descriptor.Element);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var descriptor = new TextDescriptor();
        Add(container, descriptor.Element);
        content(descriptor);
    }

    /// <summary>The image is not drawn; it takes the area its container gives it.</summary>
    public static ImageDescriptor Image(this IContainer container, byte[] data)
    {
        Add(container, new Box());
        return new ImageDescriptor();
    }

    public static void Svg(this IContainer container, string markup) => Add(container, new SvgEl(markup));

    public static void Dynamic<TState>(this IContainer container, IDynamicComponent<TState> component) =>
        Add(container, new DynamicEl<TState>(component));
}
