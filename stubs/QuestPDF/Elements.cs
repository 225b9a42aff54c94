// Stand-in for QuestPDF.Elements: the dynamic component that composes one page section per call.
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

public interface IDynamicComponent<TState>
{
    TState State { get; set; }
    DynamicComponentComposeResult Compose(DynamicContext context);
}

public interface IDynamicElement
{
    Size Size { get; }
}

public sealed class DynamicComponentComposeResult
{
    public IDynamicElement Content { get; set; } = null!;
    public bool HasMoreContent { get; set; }
}

/// <summary>
/// Only AvailableSize is given in this stub. QuestPDF's DynamicContext also reports PageNumber and
/// TotalPages.
/// </summary>
public sealed class DynamicContext
{
    private readonly Ctx _ctx;

    internal DynamicContext(Ctx ctx, float width, float height)
    {
        _ctx = ctx;
        AvailableSize = new Size(width, height);
    }

    public Size AvailableSize { get; }

    /// <summary>Builds the content and measures it at the available width.</summary>
    public IDynamicElement CreateElement(Action<IContainer> content)
    {
        var root = new Slot();
        content(root);
        return new DynamicElement(root, new Size(AvailableSize.Width, root.Draw(null, _ctx, 0, 0, AvailableSize.Width)));
    }
}

internal sealed record DynamicElement(Slot Root, Size Size) : IDynamicElement;

internal sealed class DynamicEl<TState>(IDynamicComponent<TState> component) : Element
{
    // Outside a page flow the sections are stacked without a page limit.
    public override float Draw(List<Run>? canvas, Ctx ctx, float x, float y, float w)
    {
        var height = 0f;
        DynamicComponentComposeResult result;
        do
        {
            result = component.Compose(new DynamicContext(ctx, w, float.MaxValue));
            var content = (DynamicElement)result.Content;
            content.Root.Draw(canvas, ctx, x, y + height, w);
            height += content.Size.Height;
        } while (result.HasMoreContent);
        return height;
    }

    public override void Flow(Flow flow, Ctx ctx, float x, float w)
    {
        while (true)
        {
            var result = component.Compose(new DynamicContext(ctx, w, flow.Bottom - flow.Y));
            var content = (DynamicElement)result.Content;
            flow.Place(content.Size.Height, y => content.Root.Draw(flow.Page, ctx, x, y, w));
            if (!result.HasMoreContent) return;
            flow.NewPage();
        }
    }
}
