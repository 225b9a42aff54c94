/*
 * Splits a positions table across QuestPDF pages by planning whole pages in advance from measured
 * heights. The planner takes the heights of a first-page prefix, a repeated table header, each
 * row, a summary, and either one trailing block or a list of trailing items, and returns one plan
 * entry per page that says which rows and sections it holds. On every Compose call, the dynamic
 * component measures those pieces at the current width and builds the plan. It then renders the
 * entry named by its state and advances that state until the plan is used up.
 */
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace VelteLio.Application.Services;

/// <summary>Describes one complete PDF page section in the positions table.</summary>
internal readonly record struct PdfPositionsPagePlan(
    int StartIndex,
    int Count,
    bool IncludeFirstPagePrefix,
    bool IncludeSummary,
    bool IncludeTrailingBlock = false,
    int TrailingItemStartIndex = 0,
    int TrailingItemCount = 0);

/// <summary>
/// Greedy, stateless planner. Every height comparison allows 0.01 of slack, so float sums that land
/// just over a limit still count as fitting.
/// </summary>
internal static class PdfPositionsPaginationPlanner
{
    /// <summary>
    /// Calculates complete pages for the table rows, the summary and an
    /// optional trailing block that is kept on a single page.
    /// </summary>
    internal static IReadOnlyList<PdfPositionsPagePlan> Create(
        IReadOnlyList<float> rowHeights,
        float firstPagePrefixHeight,
        float tableHeaderHeight,
        float summaryHeight,
        float pageHeight,
        float trailingBlockHeight = 0f)
    {
        ArgumentNullException.ThrowIfNull(rowHeights);
        if (pageHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageHeight));
        }

        if (firstPagePrefixHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(firstPagePrefixHeight));
        }

        if (tableHeaderHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tableHeaderHeight));
        }

        if (summaryHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(summaryHeight));
        }

        if (trailingBlockHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trailingBlockHeight));
        }

        if (rowHeights.Any(height => height < 0))
        {
            throw new ArgumentOutOfRangeException(nameof(rowHeights));
        }

        // Each of these sections is placed whole on a single page, so one that is taller than the
        // page can never be laid out.
        if (firstPagePrefixHeight > pageHeight + 0.01f ||
            summaryHeight > pageHeight + 0.01f ||
            trailingBlockHeight > pageHeight + 0.01f)
        {
            throw new InvalidOperationException(AppText.T("ErrorPdfLayoutTooTall"));
        }

        var pages = new List<PdfPositionsPagePlan>();
        // With no rows there is no table. The prefix comes first, and the summary joins it only
        // when it fits below; otherwise the summary moves to a page of its own.
        if (rowHeights.Count == 0)
        {
            var availableOnFirstPage = pageHeight - firstPagePrefixHeight;
            if (summaryHeight <= availableOnFirstPage + 0.01f)
            {
                pages.Add(new PdfPositionsPagePlan(0, 0, true, true));
            }
            else
            {
                pages.Add(new PdfPositionsPagePlan(0, 0, true, false));
                pages.Add(new PdfPositionsPagePlan(0, 0, false, true));
            }

            PlaceTrailingBlock(
                pages,
                rowHeights,
                firstPagePrefixHeight,
                tableHeaderHeight,
                summaryHeight,
                trailingBlockHeight,
                pageHeight);
            return pages;
        }

        var rowIndex = 0;
        var pageIndex = 0;
        var summaryIncluded = false;
        while (rowIndex < rowHeights.Count)
        {
            var isFirstPage = pageIndex == 0;
            // Only page 0 carries the prefix, so later pages have the full height for the header
            // and rows.
            var availableHeight = pageHeight - (isFirstPage ? firstPagePrefixHeight : 0f);
            // If not even the header fits after the prefix, page 0 holds the prefix alone and the
            // rows start on the next page. On a later page, the header alone fills the whole page,
            // and no arrangement can lay it out.
            if (availableHeight <= tableHeaderHeight + 0.01f)
            {
                if (isFirstPage)
                {
                    // The prefix consumes a complete page. Let the renderer start the
                    // continuation instead of merging it with another page section.
                    pages.Add(new PdfPositionsPagePlan(rowIndex, 0, true, false));
                    pageIndex++;
                    continue;
                }

                throw new InvalidOperationException(AppText.T("ErrorPdfLayoutTooTall"));
            }

            // Rows are packed greedily in order below one header. For example, with page 100,
            // prefix 30, header 10 and rows 20, 20, 20, 50, page 0 has 70 available and takes
            // three rows (10+60 = 70), because adding the 50 row would reach 120. Page 1 then
            // takes that row at 60.
            var height = tableHeaderHeight;
            var count = 0;
            while (rowIndex + count < rowHeights.Count)
            {
                var nextHeight = rowHeights[rowIndex + count];
                if (height + nextHeight > availableHeight + 0.01f)
                {
                    break;
                }

                height += nextHeight;
                count++;
            }

            // A row that does not fit on page 0 gets another try on a full page. On a later page
            // it is too tall for any page, and the error names it by its one-based position.
            if (count == 0)
            {
                if (isFirstPage)
                {
                    pages.Add(new PdfPositionsPagePlan(rowIndex, 0, true, false));
                    pageIndex++;
                    continue;
                }

                throw new InvalidOperationException(
                    AppText.Format("ErrorPdfPositionTooTall", rowIndex + 1));
            }

            // The summary goes on the page with the last rows only when it fits there too.
            // Continuing the example, a summary of 15 gives 60+15 = 75, which is at most 100, so
            // page 1 also carries it.
            if (rowIndex + count == rowHeights.Count &&
                height + summaryHeight <= availableHeight + 0.01f)
            {
                pages.Add(new PdfPositionsPagePlan(rowIndex, count, isFirstPage, true));
                rowIndex += count;
                summaryIncluded = true;
                break;
            }

            pages.Add(new PdfPositionsPagePlan(rowIndex, count, isFirstPage, false));
            rowIndex += count;
            pageIndex++;
        }

        // Reached when the last rows filled their page. The summary then gets a page with no rows,
        // and such a page renders no header.
        if (!summaryIncluded)
        {
            pages.Add(new PdfPositionsPagePlan(rowHeights.Count, 0, false, true));
        }

        PlaceTrailingBlock(
            pages,
            rowHeights,
            firstPagePrefixHeight,
            tableHeaderHeight,
            summaryHeight,
            trailingBlockHeight,
            pageHeight);

        return pages;
    }

    /// <summary>
    /// Calculates pages for table rows and summary, then distributes the
    /// trailing items over the last page and as many further pages as needed.
    /// </summary>
    internal static IReadOnlyList<PdfPositionsPagePlan> CreateWithTrailingItems(
        IReadOnlyList<float> rowHeights,
        float firstPagePrefixHeight,
        float tableHeaderHeight,
        float summaryHeight,
        float pageHeight,
        IReadOnlyList<float> trailingItemHeights)
    {
        ArgumentNullException.ThrowIfNull(trailingItemHeights);

        if (trailingItemHeights.Any(height => height < 0))
        {
            throw new ArgumentOutOfRangeException(nameof(trailingItemHeights));
        }

        // Each item must fit on an empty page. This also ensures that the loop below places at
        // least one item on a freshly added empty page, so the loop ends.
        if (trailingItemHeights.Any(height => height > pageHeight + 0.01f))
        {
            throw new InvalidOperationException(AppText.T("ErrorPdfLayoutTooTall"));
        }

        // The rows and summary are planned first with no trailing block, and the items then fill
        // the space after them.
        var pages = Create(
            rowHeights,
            firstPagePrefixHeight,
            tableHeaderHeight,
            summaryHeight,
            pageHeight,
            0f).ToList();

        if (trailingItemHeights.Count == 0)
        {
            return pages;
        }

        var trailingIndex = 0;
        while (trailingIndex < trailingItemHeights.Count)
        {
            // Only the last page receives items. At this point it never holds items yet, because
            // every pass either finishes or appends a new empty last page, so its used height
            // comes from the prefix, rows and summary alone.
            var pageIndex = pages.Count - 1;
            var page = pages[pageIndex];
            var usedHeight = CalculateUsedHeight(
                page,
                rowHeights,
                firstPagePrefixHeight,
                tableHeaderHeight,
                summaryHeight);
            var availableHeight = pageHeight - usedHeight;
            var startIndex = trailingIndex;
            var count = 0;
            // Items are taken in order while each fits the remaining space. The first item that
            // does not fit ends the page, even if a later, smaller item would fit, so the items
            // keep their sequence.
            while (trailingIndex < trailingItemHeights.Count &&
                   trailingItemHeights[trailingIndex] <= availableHeight + 0.01f)
            {
                availableHeight -= trailingItemHeights[trailingIndex];
                trailingIndex++;
                count++;
            }

            if (count > 0)
            {
                pages[pageIndex] = page with
                {
                    TrailingItemStartIndex = startIndex,
                    TrailingItemCount = count
                };

                if (trailingIndex < trailingItemHeights.Count)
                {
                    // The next pass fills this empty page and sets its item range.
                    pages.Add(new PdfPositionsPagePlan(
                        rowHeights.Count,
                        0,
                        false,
                        false,
                        TrailingItemStartIndex: trailingIndex));
                }
            }
            else
            {
                // Nothing fits below the table, so the items start on a fresh page with no prefix,
                // rows or summary.
                pages.Add(new PdfPositionsPagePlan(
                    rowHeights.Count,
                    0,
                    false,
                    false,
                    TrailingItemStartIndex: trailingIndex));
            }
        }

        return pages;
    }

    private static void PlaceTrailingBlock(
        List<PdfPositionsPagePlan> pages,
        IReadOnlyList<float> rowHeights,
        float firstPagePrefixHeight,
        float tableHeaderHeight,
        float summaryHeight,
        float trailingBlockHeight,
        float pageHeight)
    {
        // A height within the 0.01 tolerance counts as no block.
        if (trailingBlockHeight <= 0.01f)
        {
            return;
        }

        var pageIndex = pages.Count - 1;
        var currentPage = pages[pageIndex];
        if (FitsTrailingBlockOnPage(
            currentPage,
            rowHeights,
            firstPagePrefixHeight,
            tableHeaderHeight,
            summaryHeight,
            trailingBlockHeight,
            pageHeight))
        {
            pages[pageIndex] = currentPage with { IncludeTrailingBlock = true };
            return;
        }

        // The block is kept whole, so if it does not fit below the last page's content it gets a
        // page of its own. Create has already checked that the block is no taller than a page.
        pages.Add(new PdfPositionsPagePlan(
            rowHeights.Count,
            0,
            false,
            false,
            IncludeTrailingBlock: true));
    }

    private static bool FitsTrailingBlockOnPage(
        PdfPositionsPagePlan page,
        IReadOnlyList<float> rowHeights,
        float firstPagePrefixHeight,
        float tableHeaderHeight,
        float summaryHeight,
        float trailingBlockHeight,
        float pageHeight)
    {
        return CalculateUsedHeight(
            page,
            rowHeights,
            firstPagePrefixHeight,
            tableHeaderHeight,
            summaryHeight) + trailingBlockHeight <= pageHeight + 0.01f;
    }

    /// <summary>
    /// Mirrors what Compose renders: the prefix when flagged, the header only when the page has
    /// rows, those rows, and then the summary. Trailing content is not counted.
    /// </summary>
    private static float CalculateUsedHeight(
        PdfPositionsPagePlan page,
        IReadOnlyList<float> rowHeights,
        float firstPagePrefixHeight,
        float tableHeaderHeight,
        float summaryHeight)
    {
        var usedHeight = page.IncludeFirstPagePrefix ? firstPagePrefixHeight : 0f;
        if (page.Count > 0)
        {
            usedHeight += tableHeaderHeight;
            for (var index = page.StartIndex; index < page.StartIndex + page.Count; index++)
            {
                usedHeight += rowHeights[index];
            }
        }

        return usedHeight + (page.IncludeSummary ? summaryHeight : 0f);
    }
}

/// <summary>
/// Index of the next plan entry to render. Compose advances it by one on each call.
/// </summary>
internal struct PdfPositionsPaginationState
{
    /// <summary>The next page from the precomputed paging plan.</summary>
    public int PageIndex { get; init; }
}

/// <summary>
/// Renders one planned page per Compose call. Each call rebuilds the whole plan from fresh
/// measurements at the current available size, then renders only the entry at State.PageIndex.
/// </summary>
internal sealed class PdfPositionsPaginationComponent<TItem>
    : IDynamicComponent<PdfPositionsPaginationState>
{
    private readonly IReadOnlyList<TItem> _items;
    private readonly Action<IContainer> _composeFirstPagePrefix;
    private readonly Action<IContainer> _composeTableHeader;
    private readonly Action<IContainer, TItem> _composeRow;
    private readonly Action<IContainer> _composeSummary;
    private readonly Action<IContainer>? _composeTrailingBlock;
    private readonly IReadOnlyList<Action<IContainer>> _composeTrailingItems;

    internal PdfPositionsPaginationComponent(
        IReadOnlyList<TItem> items,
        Action<IContainer> composeFirstPagePrefix,
        Action<IContainer> composeTableHeader,
        Action<IContainer, TItem> composeRow,
        Action<IContainer> composeSummary,
        Action<IContainer>? composeTrailingBlock = null,
        IReadOnlyList<Action<IContainer>>? composeTrailingItems = null)
    {
        _items = items
            ?? throw new ArgumentNullException(nameof(items));
        _composeFirstPagePrefix = composeFirstPagePrefix
            ?? throw new ArgumentNullException(nameof(composeFirstPagePrefix));
        _composeTableHeader = composeTableHeader
            ?? throw new ArgumentNullException(nameof(composeTableHeader));
        _composeRow = composeRow
            ?? throw new ArgumentNullException(nameof(composeRow));
        _composeSummary = composeSummary
            ?? throw new ArgumentNullException(nameof(composeSummary));
        _composeTrailingBlock = composeTrailingBlock;
        _composeTrailingItems = composeTrailingItems
            ?? Array.Empty<Action<IContainer>>();
        // An atomic block and pageable items go through different planner paths, so only one kind
        // may be supplied.
        if (_composeTrailingBlock is not null && _composeTrailingItems.Count > 0)
        {
            throw new ArgumentException(
                "Use either one atomic trailing block or paged trailing items, not both.");
        }
    }

    public PdfPositionsPaginationState State { get; set; }

    public DynamicComponentComposeResult Compose(DynamicContext context)
    {
        var width = context.AvailableSize.Width;
        var pageHeight = context.AvailableSize.Height;

        // Every piece is measured at the full available width, which is the same width the
        // rendered column uses, so the planned heights match what is drawn.
        var firstPagePrefixHeight = Measure(context, width, _composeFirstPagePrefix);
        var tableHeaderHeight = Measure(context, width, _composeTableHeader);
        var summaryHeight = Measure(context, width, _composeSummary);
        var trailingBlockHeight = _composeTrailingBlock is null
            ? 0f
            : Measure(context, width, _composeTrailingBlock);
        var trailingItemHeights = _composeTrailingItems
            .Select(item => Measure(context, width, item))
            .ToArray();
        var rowHeights = _items
            .Select(item => Measure(
                context,
                width,
                container => _composeRow(container, item)))
            .ToArray();
        // Trailing items decide which planner is used. With no items, Create handles the optional
        // block, whose height is 0 when the block is absent and is then ignored.
        var pages = trailingItemHeights.Length > 0
            ? PdfPositionsPaginationPlanner.CreateWithTrailingItems(
                rowHeights,
                firstPagePrefixHeight,
                tableHeaderHeight,
                summaryHeight,
                pageHeight,
                trailingItemHeights)
            : PdfPositionsPaginationPlanner.Create(
                rowHeights,
                firstPagePrefixHeight,
                tableHeaderHeight,
                summaryHeight,
                pageHeight,
                trailingBlockHeight);

        // The index comes from earlier calls. If this call's plan has fewer pages, the stored
        // index no longer fits it.
        if (State.PageIndex < 0 || State.PageIndex >= pages.Count)
        {
            throw new InvalidOperationException(
                "The PDF positions pagination state is outside the calculated page plan.");
        }

        var page = pages[State.PageIndex];
        // Sections are added in the same order, and under the same conditions, in which
        // CalculateUsedHeight counts them.
        var content = context.CreateElement(element =>
            element.Width(width).Shrink().Column(column =>
            {
                if (page.IncludeFirstPagePrefix)
                {
                    column.Item().Element(_composeFirstPagePrefix);
                }

                if (page.Count > 0)
                {
                    column.Item().Element(_composeTableHeader);
                    for (var index = page.StartIndex;
                         index < page.StartIndex + page.Count;
                         index++)
                    {
                        var item = _items[index];
                        column.Item().Element(container => _composeRow(container, item));
                    }
                }

                if (page.IncludeSummary)
                {
                    column.Item().Element(_composeSummary);
                }

                if (page.IncludeTrailingBlock && _composeTrailingBlock is not null)
                {
                    column.Item().Element(_composeTrailingBlock);
                }

                if (page.TrailingItemCount > 0)
                {
                    for (var index = page.TrailingItemStartIndex;
                         index < page.TrailingItemStartIndex + page.TrailingItemCount;
                         index++)
                    {
                        column.Item().Element(_composeTrailingItems[index]);
                    }
                }
            }));

        // The state advances before returning, so the next call renders the following plan entry.
        // After the last entry, HasMoreContent is false and the component ends.
        var nextPageIndex = State.PageIndex + 1;
        State = new PdfPositionsPaginationState
        {
            PageIndex = nextPageIndex
        };

        return new DynamicComponentComposeResult
        {
            Content = content,
            HasMoreContent = nextPageIndex < pages.Count
        };
    }

    /// <summary>
    /// The height is read from a separate element fixed to the given width and shrunk, so it takes
    /// only the height its content needs.
    /// </summary>
    private static float Measure(DynamicContext context, float width, Action<IContainer> compose)
    {
        return context.CreateElement(container => container
            .Width(width)
            .Shrink()
            .Element(compose))
            .Size.Height;
    }
}
