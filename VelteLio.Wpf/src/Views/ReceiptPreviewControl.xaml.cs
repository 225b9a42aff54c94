/*
 * Shows a receipt file, either a bitmap image or one page of a PDF, in a preview that can be
 * zoomed, rotated and paged. LoadAsync resets all view state and calls RenderAsync, which loads
 * the page on a worker thread: PDFs are rasterised to a temporary PNG with PDFtoImage, and their
 * words are read with PdfPig as rectangles normalised to 0–1 of the page. Page changes and
 * evidence jumps re-render through RenderCurrentAsync, which cancels the previous render's token
 * so a stale result is dropped. Zoom flows through the slider's ValueChanged into one
 * LayoutTransform, while the _settingZoom and _fittingViewport flags keep PDF fit-page mode alive
 * across resizes and rotation. The same normalised rectangles drive the evidence highlight, word
 * hit-testing, the selection overlay and copied text.
 */
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelteLio.Wpf.Infrastructure;
using PDFtoImage;
using UglyToad.PdfPig;

namespace VelteLio.Wpf.Views;

public partial class ReceiptPreviewControl : UserControl
{
    /// <summary>
    /// File being previewed; IsPdf is derived from its extension, so every PDF-versus-image branch
    /// follows this value.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Zero-based page shown; images always stay at 0.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// At least 1 after any successful load, because images report 1 and LoadPage raises a zero PDF
    /// count to 1.
    /// </summary>
    private int _pageCount = 1;
    /// <summary>
    /// Degrees of clockwise rotation; Rotate_Click keeps it to 0, 90, 180 or 270.
    /// </summary>
    private int _rotation;
    /// <summary>
    /// Owned by the latest render; it is cancelled and replaced before each new render starts.
    /// </summary>
    private CancellationTokenSource? _renderCts;
    /// <summary>
    /// Evidence rectangle in fractions of the page (0–1, top-left origin), shown only while
    /// _highlightPageIndex equals _pageIndex; -1 means none.
    /// </summary>
    private RectangleF? _highlightBounds;
    private int _highlightPageIndex = -1;
    /// <summary>
    /// Words of the current PDF page in PdfPig order; selection indices point into this list and
    /// become invalid when it is replaced.
    /// </summary>
    private IReadOnlyList<PdfTextWord> _pdfTextWords = Array.Empty<PdfTextWord>();
    /// <summary>
    /// Anchor is the word where a drag began and focus is the word it has reached; both are -1 when
    /// nothing is selected.
    /// </summary>
    private int _selectionAnchorWordIndex = -1;
    private int _selectionFocusWordIndex = -1;
    private bool _selectingPdfText;
    /// <summary>
    /// Drag-to-pan state for images, captured on mouse down so each move computes offsets from the
    /// starting point rather than incrementally.
    /// </summary>
    private bool _panning;
    private System.Windows.Point _panStart;
    private double _panHorizontalOffset;
    private double _panVerticalOffset;
    /// <summary>
    /// Device-independent units taken from both available width and height so a fitted page does
    /// not touch the viewport edges.
    /// </summary>
    private const double FitSafetyInset = 8;
    /// <summary>
    /// PDF fit-whole-page mode: hides scroll bars and refits on resize and rotation; any manual
    /// zoom clears it.
    /// </summary>
    private bool _fitPageMode;
    /// <summary>
    /// Set while code changes the slider, so ZoomSlider_ValueChanged can tell programmatic zoom
    /// from user zoom.
    /// </summary>
    private bool _settingZoom;
    /// <summary>
    /// Re-entrancy guard: the zoom change made by a fit triggers layout and SizeChanged, which must
    /// not start another fit.
    /// </summary>
    private bool _fittingViewport;

    public ReceiptPreviewControl()
    {
        // UpdateTransform and UpdatePageState run before Loaded; they return early while named
        // elements are still null.
        InitializeComponent();
        Loaded += (_, _) => ApplyLocalizedText();
        UpdateTransform();
        UpdatePageState();
    }

    /// <summary>
    /// Starts a fresh preview: PDFs open in fit-page mode at page 1, images at 100%, with no
    /// rotation, highlight or selection.
    /// </summary>
    public async Task LoadAsync(string? path)
    {
        // Cancels any render still in progress before its token source is replaced, so its result
        // is ignored when it arrives.
        _renderCts?.Cancel();
        _renderCts?.Dispose();
        _renderCts = new CancellationTokenSource();
        _path = path;
        _pageIndex = 0;
        _pageCount = 1;
        _rotation = 0;
        _fitPageMode = IsPdf;
        _highlightBounds = null;
        _highlightPageIndex = -1;
        SetPdfTextWords(Array.Empty<PdfTextWord>());
        PreviewScrollViewer.ScrollToHorizontalOffset(0);
        PreviewScrollViewer.ScrollToVerticalOffset(0);
        // Goes through SetZoomValue so the slider change does not clear the fit-page mode set
        // above.
        SetZoomValue(100);
        UpdateScrollBarMode();
        await RenderAsync(_renderCts.Token);
    }

    private bool IsPdf => string.Equals(Path.GetExtension(_path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clears the old image and words first so a stale page is never shown while the new one loads,
    /// then applies the result on the UI thread.
    /// </summary>
    private async Task RenderAsync(CancellationToken token)
    {
        PreviewImage.Source = null;
        SetPdfTextWords(Array.Empty<PdfTextWord>());
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = string.IsNullOrWhiteSpace(_path) ? UiText.T("FinancialBatchPreviewEmpty") : UiText.T("FinancialBatchPreviewLoading");
        UpdatePageState();

        if (string.IsNullOrWhiteSpace(_path) || !File.Exists(_path))
        {
            return;
        }

        try
        {
            // LoadPage does file and rasterisation work off the UI thread; the token is also
            // passed to Task.Run so a render cancelled before it starts never runs.
            var result = await Task.Run(() => LoadPage(_path, _pageIndex, token), token);
            // A newer render may have cancelled this one while LoadPage finished; its result is
            // dropped so it cannot overwrite the newer page.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _pageCount = result.PageCount;
            // Keeps the index inside the real page count, e.g. index 5 in a 3-page file becomes 2.
            _pageIndex = Math.Clamp(_pageIndex, 0, Math.Max(0, _pageCount - 1));
            PreviewImage.Source = result.Image;
            SetPdfTextWords(result.TextWords);
            StatusText.Visibility = Visibility.Collapsed;
            UpdateEvidenceHighlight();
            UpdateTransform();
            UpdatePageState();
            UpdateInteractionHint();
            // Fitting is deferred until after layout, because the new image has not been measured
            // yet and the viewport size may still change.
            if (IsPdf && _fitPageMode)
            {
                await FitWholePageAfterLayoutAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are logged with the path and replace the loading text with a failure
            // message; the preview stays empty.
            Application.Services.AppLog.Error($"Could not preview receipt '{_path}'.", ex);
            StatusText.Text = UiText.T("FinancialBatchPreviewFailed");
            UpdatePageState();
        }
    }

    /// <summary>
    /// Images are decoded directly as one page with no words; PDFs are counted, clamped to a valid
    /// page, read for words, rendered to a uniquely named temp PNG, decoded and the PNG removed.
    /// </summary>
    private static RenderedPage LoadPage(string path, int pageIndex, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return new RenderedPage(LoadBitmap(path), 1, Array.Empty<PdfTextWord>());
        }

        int pageCount;
        using (var stream = File.OpenRead(path))
        {
            // Raising the count to 1 keeps the clamp range below valid even if the library reports
            // zero pages.
            pageCount = Math.Max(1, Conversion.GetPageCount(stream));
        }

        pageIndex = Math.Clamp(pageIndex, 0, pageCount - 1);
        var textWords = ReadPdfTextWords(path, pageIndex, token);
        var tempPath = Path.Combine(Path.GetTempPath(), $"veltelio-wpf-preview-{Guid.NewGuid():N}.png");
        try
        {
            // A fresh stream is opened for rendering rather than reusing the one consumed by the
            // page count.
            using (var stream = File.OpenRead(path))
            {
                Conversion.SavePng(tempPath, stream, pageIndex);
            }
            // Checked again after rasterisation, the slowest step, so a superseded render skips
            // decoding.
            token.ThrowIfCancellationRequested();
            return new RenderedPage(LoadBitmap(tempPath), pageCount, textWords);
        }
        finally
        {
            // Deletion errors are swallowed so cleanup cannot replace the returned page or the
            // original exception.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Converts PdfPig word boxes into page-relative rectangles; any failure other than
    /// cancellation yields no words, so the page still renders without selectable text.
    /// </summary>
    private static IReadOnlyList<PdfTextWord> ReadPdfTextWords(string path, int pageIndex, CancellationToken token)
    {
        try
        {
            using var document = PdfDocument.Open(path);
            token.ThrowIfCancellationRequested();
            // pageIndex is already clamped by LoadPage, so ElementAt stays in range.
            var page = document.GetPages().ElementAt(pageIndex);
            double pageWidth = page.Width;
            double pageHeight = page.Height;
            // A zero-sized page would divide by zero below, so it yields no words.
            if (pageWidth <= 0 || pageHeight <= 0)
            {
                return Array.Empty<PdfTextWord>();
            }

            var words = new List<PdfTextWord>();
            foreach (var word in page.GetWords())
            {
                token.ThrowIfCancellationRequested();
                var text = word.Text?.Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                // PdfPig boxes are in PDF points with y growing upward from the bottom, so y is
                // flipped; e.g. on an 800-high page a box with Top 700 and Bottom 680 becomes top
                // 0.125, bottom 0.15.
                var box = word.BoundingBox;
                var left = Math.Clamp((float)(box.Left / pageWidth), 0f, 1f);
                var top = Math.Clamp((float)((pageHeight - box.Top) / pageHeight), 0f, 1f);
                var right = Math.Clamp((float)(box.Right / pageWidth), 0f, 1f);
                var bottom = Math.Clamp((float)((pageHeight - box.Bottom) / pageHeight), 0f, 1f);
                // Boxes that collapse to zero size after clamping (e.g. fully off-page) are
                // dropped so hit-testing never sees empty rectangles.
                if (right <= left || bottom <= top)
                {
                    continue;
                }

                words.Add(new PdfTextWord(text, RectangleF.FromLTRB(left, top, right, bottom)));
            }

            return words;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so RenderAsync treats it as a cancelled render rather than
            // a page without text.
            throw;
        }
        catch (Exception ex)
        {
            Application.Services.AppLog.Error("Could not read selectable PDF text for receipt preview.", ex);
            return Array.Empty<PdfTextWord>();
        }
    }

    /// <summary>
    /// Reads the whole file into memory; OnLoad decodes at EndInit so the stream can be disposed
    /// and the temp file deleted, and Freeze lets the bitmap built on a worker thread be used by
    /// the UI thread.
    /// </summary>
    private static BitmapSource LoadBitmap(string path)
    {
        var data = File.ReadAllBytes(path);
        using var stream = new MemoryStream(data, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Scale then rotation go into LayoutTransform, so the scroll viewer measures the zoomed,
    /// rotated size; overlays and button states are refreshed after.
    /// </summary>
    private void UpdateTransform()
    {
        if (ImageHost is null || ZoomSlider is null)
        {
            return;
        }

        // Slider holds a percentage, e.g. 150 gives a scale of 1.5.
        var scale = ZoomSlider.Value / 100.0;
        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform(scale, scale));
        group.Children.Add(new RotateTransform(_rotation));
        ImageHost.LayoutTransform = group;
        ZoomText.Text = Math.Round(ZoomSlider.Value).ToString("0", UiText.Culture) + "%";
        UpdateEvidenceHighlight();
        UpdatePdfSelectionOverlay();
        UpdateZoomState();
    }

    /// <summary>
    /// Stores the evidence rectangle and its page; for a PDF whose evidence lies on another valid
    /// page it switches pages and re-renders first. Null evidence or no file clears the highlight.
    /// </summary>
    internal async Task ShowEvidenceAsync(Application.Services.Assistant.ReceiptAnalysisEvidence? evidence)
    {
        if (evidence is null || string.IsNullOrWhiteSpace(_path))
        {
            _highlightBounds = null;
            _highlightPageIndex = -1;
            UpdateEvidenceHighlight();
            return;
        }

        _highlightBounds = evidence.Bounds;
        _highlightPageIndex = evidence.PageIndex;
        if (IsPdf && evidence.PageIndex >= 0 && evidence.PageIndex < _pageCount && evidence.PageIndex != _pageIndex)
        {
            _pageIndex = evidence.PageIndex;
            await RenderCurrentAsync();
        }
        // Also needed when no re-render happened, since only a completed render refreshes the
        // highlight itself.
        UpdateEvidenceHighlight();
    }

    internal void ClearEvidence()
    {
        _highlightBounds = null;
        _highlightPageIndex = -1;
        UpdateEvidenceHighlight();
    }

    /// <summary>
    /// Places the highlight in image coordinates by scaling the normalised bounds by the source
    /// size, e.g. width 0.2 of a 500-wide image gives 100; each side is at least 4 so tiny boxes
    /// stay visible.
    /// </summary>
    private void UpdateEvidenceHighlight()
    {
        if (EvidenceHighlight is null || PreviewImage?.Source is null || _highlightBounds is not RectangleF bounds || _highlightPageIndex != _pageIndex)
        {
            if (EvidenceHighlight is not null)
            {
                EvidenceHighlight.Visibility = Visibility.Collapsed;
            }
            return;
        }

        var image = PreviewImage.Source;
        EvidenceHighlight.Width = Math.Max(4, bounds.Width * image.Width);
        EvidenceHighlight.Height = Math.Max(4, bounds.Height * image.Height);
        EvidenceHighlight.RenderTransform = new TranslateTransform(bounds.Left * image.Width, bounds.Top * image.Height);
        EvidenceHighlight.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Paging buttons work only for PDFs, and page text is one-based, e.g. index 0 of 3 shows page
    /// 1 of 3.
    /// </summary>
    private void UpdatePageState()
    {
        if (PreviousButton is null)
        {
            return;
        }

        PreviousButton.IsEnabled = IsPdf && _pageIndex > 0;
        NextButton.IsEnabled = IsPdf && _pageIndex + 1 < _pageCount;
        PageText.Text = IsPdf
            ? string.Format(UiText.Culture, UiText.T("FinancialBatchPreviewPage"), _pageIndex + 1, _pageCount)
            : string.Empty;
        UpdateZoomState();
    }

    /// <summary>
    /// Zoom buttons disable at the slider limits and all view buttons disable when no image is
    /// loaded.
    /// </summary>
    private void UpdateZoomState()
    {
        if (ZoomOutButton is null)
        {
            return;
        }

        var hasImage = PreviewImage.Source is not null;
        ZoomOutButton.IsEnabled = hasImage && ZoomSlider.Value > ZoomSlider.Minimum;
        ZoomInButton.IsEnabled = hasImage && ZoomSlider.Value < ZoomSlider.Maximum;
        FitWidthButton.IsEnabled = hasImage;
        FitPageButton.IsEnabled = hasImage;
        ActualSizeButton.IsEnabled = hasImage;
        RotateButton.IsEnabled = hasImage;
        FullScreenButton.IsEnabled = hasImage;
    }

    private void ApplyLocalizedText()
    {
        ZoomOutButton.ToolTip = UiText.T("FinancialBatchPreviewZoomOut");
        ZoomInButton.ToolTip = UiText.T("FinancialBatchPreviewZoomIn");
        ZoomSlider.ToolTip = UiText.T("FinancialBatchPreviewZoomRuler");
        FitWidthButton.ToolTip = UiText.T("FinancialBatchPreviewFitWidth");
        ActualSizeButton.ToolTip = UiText.T("FinancialBatchPreviewActualSize");
        RotateButton.ToolTip = UiText.T("FinancialBatchPreviewRotate");
        FullScreenButton.ToolTip = UiText.T("FinancialBatchPreviewFullScreen");
        UpdateInteractionHint();
    }

    /// <summary>
    /// Cursor and tooltip match what a left drag does: text selection for PDFs, panning for images.
    /// </summary>
    private void UpdateInteractionHint()
    {
        if (PreviewImage is null)
        {
            return;
        }

        PreviewImage.ToolTip = IsPdf
            ? UiText.T("FinancialBatchPreviewPdfTextHint")
            : UiText.T("FinancialBatchPreviewPanHint");
        PreviewImage.Cursor = IsPdf ? Cursors.IBeam : Cursors.Hand;
    }

    /// <summary>
    /// Only a user-driven change leaves fit-page mode; code paths using SetZoomValue keep it.
    /// </summary>
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_settingZoom)
        {
            _fitPageMode = false;
        }

        UpdateTransform();
        UpdateScrollBarMode();
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        _fitPageMode = false;
        // Steps ten percentage points, clamped to the slider range.
        ZoomSlider.Value = Math.Max(ZoomSlider.Minimum, ZoomSlider.Value - 10);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        _fitPageMode = false;
        ZoomSlider.Value = Math.Min(ZoomSlider.Maximum, ZoomSlider.Value + 10);
    }

    /// <summary>
    /// Leaves fit mode first so scroll bars return, then sets the zoom that makes the page width
    /// fill the viewport.
    /// </summary>
    private void FitWidth_Click(object sender, RoutedEventArgs e)
    {
        _fitPageMode = false;
        UpdateScrollBarMode();
        FitToViewport(fitPage: false);
    }

    private void FitPage_Click(object sender, RoutedEventArgs e)
    {
        _fitPageMode = true;
        UpdateScrollBarMode();
        FitToViewport(fitPage: true);
    }

    /// <summary>
    /// Returns when there is no image or the viewport is not measured yet; otherwise applies the
    /// computed zoom through SetZoomValue so fit mode survives.
    /// </summary>
    private void FitToViewport(bool fitPage)
    {
        if (_fittingViewport || PreviewImage.Source is null || PreviewScrollViewer.ViewportWidth <= 0 || (fitPage && PreviewScrollViewer.ViewportHeight <= 0))
        {
            return;
        }

        var fitPercent = CalculateViewportFitZoomPercent(
            PreviewImage.Source.Width,
            PreviewImage.Source.Height,
            PreviewScrollViewer.ViewportWidth,
            PreviewScrollViewer.ViewportHeight,
            ImageHost.Margin,
            _rotation,
            fitPage);

        if (fitPercent <= 0)
        {
            return;
        }

        try
        {
            _fittingViewport = true;
            SetZoomValue(Math.Clamp(fitPercent, ZoomSlider.Minimum, ZoomSlider.Maximum));
            // Fitting the whole page also scrolls back to the origin so the page is fully in view.
            if (fitPage)
            {
                PreviewScrollViewer.ScrollToHorizontalOffset(0);
                PreviewScrollViewer.ScrollToVerticalOffset(0);
            }
        }
        finally
        {
            _fittingViewport = false;
        }
    }

    /// <summary>
    /// Returns a zoom percentage, or 0 when it cannot be computed, which FitToViewport treats as
    /// no-op. Example: 600×800 content, 700×500 viewport, 10 margin each side: width (700-20-8)/600
    /// = 1.12, height (500-20-8)/800 = 0.59; fit page gives 59%, fit width 112%.
    /// </summary>
    private static double CalculateViewportFitZoomPercent(
        double contentWidth,
        double contentHeight,
        double viewportWidth,
        double viewportHeight,
        Thickness contentMargin,
        int rotation,
        bool fitPage)
    {
        if (contentWidth <= 0 || contentHeight <= 0 || viewportWidth <= 0)
        {
            return 0;
        }

        // At 90 or 270 degrees the displayed width is the content height, so the sides swap; the
        // example above rotated gives min(672/800, 472/600) ≈ 78.7%.
        if (rotation is 90 or 270)
        {
            (contentWidth, contentHeight) = (contentHeight, contentWidth);
        }

        var availableWidth = Math.Max(1, viewportWidth - contentMargin.Left - contentMargin.Right - FitSafetyInset);
        var widthFitZoom = Math.Max(0.0001, availableWidth / contentWidth);
        if (!fitPage)
        {
            return widthFitZoom * 100;
        }

        if (viewportHeight <= 0)
        {
            return 0;
        }

        var availableHeight = Math.Max(1, viewportHeight - contentMargin.Top - contentMargin.Bottom - FitSafetyInset);
        var heightFitZoom = Math.Max(0.0001, availableHeight / contentHeight);
        return Math.Min(widthFitZoom, heightFitZoom) * 100;
    }

    /// <summary>
    /// Queued at Loaded priority so it runs after pending layout; conditions are checked again
    /// because the mode or image may change before the callback runs.
    /// </summary>
    private async Task FitWholePageAfterLayoutAsync()
    {
        await Dispatcher.InvokeAsync(() =>
        {
            if (!IsPdf || !_fitPageMode || PreviewImage.Source is null)
            {
                return;
            }

            // Forces a measure so ViewportWidth and ViewportHeight reflect the current image and
            // size.
            PreviewScrollViewer.UpdateLayout();
            FitToViewport(fitPage: true);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Clamps and sets the slider with _settingZoom raised; the finally resets the flag even if a
    /// ValueChanged handler throws.
    /// </summary>
    private void SetZoomValue(double value)
    {
        try
        {
            _settingZoom = true;
            ZoomSlider.Value = Math.Clamp(value, ZoomSlider.Minimum, ZoomSlider.Maximum);
        }
        finally
        {
            _settingZoom = false;
        }
    }

    private void UpdateScrollBarMode()
    {
        if (PreviewScrollViewer is null)
        {
            return;
        }

        // Hidden, unlike Disabled, still lets content measure at full size while hiding the bars
        // in fit mode.
        var visibility = IsPdf && _fitPageMode
            ? ScrollBarVisibility.Hidden
            : ScrollBarVisibility.Auto;
        PreviewScrollViewer.HorizontalScrollBarVisibility = visibility;
        PreviewScrollViewer.VerticalScrollBarVisibility = visibility;
    }

    /// <summary>
    /// Refits a PDF in fit mode whenever the viewport resizes, except while a fit is already
    /// running.
    /// </summary>
    private async void PreviewScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!IsPdf || !_fitPageMode || PreviewImage.Source is null || _fittingViewport)
        {
            return;
        }

        await FitWholePageAfterLayoutAsync();
    }

    private void ActualSize_Click(object sender, RoutedEventArgs e)
    {
        _fitPageMode = false;
        UpdateScrollBarMode();
        // 100% shows the bitmap at its own device-independent size.
        SetZoomValue(100);
    }

    private void Rotate_Click(object sender, RoutedEventArgs e)
    {
        // Cycles 0, 90, 180, 270 and back to 0; in fit mode the zoom is recomputed for the rotated
        // dimensions, otherwise the transform is rebuilt directly.
        _rotation = (_rotation + 90) % 360;
        if (IsPdf && _fitPageMode)
        {
            FitToViewport(fitPage: true);
        }
        else
        {
            UpdateTransform();
        }
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        // Left to the host; the control only raises the event.
        FullScreenRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Moves one page back, resets scrolling to the top-left and re-renders, cancelling any render
    /// still running.
    /// </summary>
    private async void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (_pageIndex <= 0)
        {
            return;
        }

        _pageIndex--;
        PreviewScrollViewer.ScrollToHorizontalOffset(0);
        PreviewScrollViewer.ScrollToVerticalOffset(0);
        await RenderCurrentAsync();
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_pageIndex + 1 >= _pageCount)
        {
            return;
        }

        _pageIndex++;
        PreviewScrollViewer.ScrollToHorizontalOffset(0);
        PreviewScrollViewer.ScrollToVerticalOffset(0);
        await RenderCurrentAsync();
    }

    /// <summary>
    /// Re-renders with a new token while keeping path, rotation, zoom mode and highlight, unlike
    /// LoadAsync.
    /// </summary>
    private async Task RenderCurrentAsync()
    {
        _renderCts?.Cancel();
        _renderCts?.Dispose();
        _renderCts = new CancellationTokenSource();
        await RenderAsync(_renderCts.Token);
    }

    private void OpenExternally_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_path) && File.Exists(_path))
        {
            WindowHelpers.OpenFile(_path);
        }
    }

    /// <summary>
    /// Replacing the word list invalidates old indices, so the selection is always cleared with it.
    /// </summary>
    private void SetPdfTextWords(IReadOnlyList<PdfTextWord> words)
    {
        _pdfTextWords = words;
        ClearPdfTextSelection();
    }

    /// <summary>
    /// A selection needs both indices and a non-empty word list.
    /// </summary>
    private bool HasPdfTextSelection => _selectionAnchorWordIndex >= 0 && _selectionFocusWordIndex >= 0 && _pdfTextWords.Count > 0;

    /// <summary>
    /// Orders the indices so a backward drag works, e.g. anchor 7 and focus 3 give (3, 7).
    /// </summary>
    private (int Start, int End) PdfTextSelectionRange =>
        (Math.Min(_selectionAnchorWordIndex, _selectionFocusWordIndex), Math.Max(_selectionAnchorWordIndex, _selectionFocusWordIndex));

    private void ClearPdfTextSelection()
    {
        _selectingPdfText = false;
        _selectionAnchorWordIndex = -1;
        _selectionFocusWordIndex = -1;
        UpdatePdfSelectionOverlay();
    }

    /// <summary>
    /// PDF-only shortcuts: Ctrl+A selects all words, Ctrl+C copies a selection, Escape clears it;
    /// handled keys stop here so nothing else acts on them.
    /// </summary>
    private void ReceiptPreviewControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsPdf)
        {
            return;
        }

        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (e.Key == Key.A && control && _pdfTextWords.Count > 0)
        {
            _selectionAnchorWordIndex = 0;
            _selectionFocusWordIndex = _pdfTextWords.Count - 1;
            UpdatePdfSelectionOverlay();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.C && control && HasPdfTextSelection)
        {
            CopyPdfTextSelection();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && HasPdfTextSelection)
        {
            ClearPdfTextSelection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Copies the selected words; clipboard errors are logged by exception type only and otherwise
    /// ignored.
    /// </summary>
    private void CopyPdfTextSelection()
    {
        var text = BuildSelectedPdfText();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception ex)
        {
            Application.Services.AppLog.Debug("Could not copy selected receipt PDF text. Reason=" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Joins words in list order, using a space when vertical centres are within 65% of the taller
    /// height and a new line otherwise; e.g. heights 0.02 give tolerance 0.013, so centres 0.100
    /// and 0.108 share a line while 0.100 and 0.130 do not.
    /// </summary>
    private string BuildSelectedPdfText()
    {
        if (!HasPdfTextSelection)
        {
            return string.Empty;
        }

        var (start, end) = PdfTextSelectionRange;
        var builder = new StringBuilder();
        PdfTextWord? previous = null;
        for (var i = start; i <= end; i++)
        {
            var word = _pdfTextWords[i];
            if (previous is not null)
            {
                var previousCenter = previous.Bounds.Top + previous.Bounds.Height / 2f;
                var currentCenter = word.Bounds.Top + word.Bounds.Height / 2f;
                var lineTolerance = Math.Max(previous.Bounds.Height, word.Bounds.Height) * 0.65f;
                if (Math.Abs(previousCenter - currentCenter) <= lineTolerance)
                {
                    builder.Append(' ');
                }
                else
                {
                    builder.Append(Environment.NewLine);
                }
            }

            builder.Append(word.Text);
            previous = word;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Maps normalised bounds onto the image's layout size and returns the first word whose box,
    /// widened by 2 units, contains the point; with nearest it otherwise returns the word with the
    /// smallest squared distance to its box, else -1.
    /// </summary>
    private int HitTestPdfWord(System.Windows.Point location, bool nearest)
    {
        var width = PreviewImage.ActualWidth;
        var height = PreviewImage.ActualHeight;
        if (!IsPdf || _pdfTextWords.Count == 0 || width <= 0 || height <= 0)
        {
            return -1;
        }

        var nearestIndex = -1;
        var nearestDistance = double.MaxValue;
        for (var i = 0; i < _pdfTextWords.Count; i++)
        {
            var bounds = _pdfTextWords[i].Bounds;
            double left = bounds.Left * width;
            double top = bounds.Top * height;
            double right = bounds.Right * width;
            double bottom = bounds.Bottom * height;
            if (location.X >= left - 2 && location.X <= right + 2 && location.Y >= top - 2 && location.Y <= bottom + 2)
            {
                return i;
            }

            if (nearest)
            {
                // Distance to the box edge on each axis, 0 when the point lies within that axis's
                // span.
                var dx = location.X < left ? left - location.X : location.X > right ? location.X - right : 0;
                var dy = location.Y < top ? top - location.Y : location.Y > bottom ? location.Y - bottom : 0;
                var distance = dx * dx + dy * dy;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = i;
                }
            }
        }

        return nearestIndex;
    }

    /// <summary>
    /// Rebuilds one translucent rectangle per selected word each time; sizes fall back to the
    /// source size before layout, and hit testing is off so mouse events reach the image.
    /// </summary>
    private void UpdatePdfSelectionOverlay()
    {
        if (PdfTextSelectionOverlay is null)
        {
            return;
        }

        PdfTextSelectionOverlay.Children.Clear();
        if (!HasPdfTextSelection || PreviewImage.Source is null)
        {
            return;
        }

        var width = PreviewImage.ActualWidth > 0 ? PreviewImage.ActualWidth : PreviewImage.Source.Width;
        var height = PreviewImage.ActualHeight > 0 ? PreviewImage.ActualHeight : PreviewImage.Source.Height;
        PdfTextSelectionOverlay.Width = width;
        PdfTextSelectionOverlay.Height = height;
        var (start, end) = PdfTextSelectionRange;
        for (var i = start; i <= end; i++)
        {
            var bounds = _pdfTextWords[i].Bounds;
            var rectangle = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(1, bounds.Width * width),
                Height = Math.Max(1, bounds.Height * height),
                Opacity = 0.28,
                IsHitTestVisible = false
            };
            rectangle.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SelectionBrush");
            Canvas.SetLeft(rectangle, bounds.Left * width);
            Canvas.SetTop(rectangle, bounds.Top * height);
            PdfTextSelectionOverlay.Children.Add(rectangle);
        }
    }

    /// <summary>
    /// Takes focus so keyboard shortcuts arrive; on images a double-click requests full screen and
    /// a single press starts panning, on PDFs a press on a word starts a selection and a miss
    /// clears it.
    /// </summary>
    private void PreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        if (PreviewImage.Source is null)
        {
            return;
        }

        if (!IsPdf && e.ClickCount >= 2)
        {
            FullScreenRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        if (IsPdf)
        {
            var wordIndex = HitTestPdfWord(e.GetPosition(PreviewImage), nearest: false);
            if (wordIndex < 0)
            {
                ClearPdfTextSelection();
                return;
            }

            _selectionAnchorWordIndex = wordIndex;
            _selectionFocusWordIndex = wordIndex;
            _selectingPdfText = true;
            // Captures the mouse so move and release are received even when the pointer leaves the
            // image.
            PreviewImage.CaptureMouse();
            UpdatePdfSelectionOverlay();
            e.Handled = true;
            return;
        }

        _panning = true;
        _panStart = e.GetPosition(PreviewScrollViewer);
        _panHorizontalOffset = PreviewScrollViewer.HorizontalOffset;
        _panVerticalOffset = PreviewScrollViewer.VerticalOffset;
        PreviewImage.Cursor = Cursors.SizeAll;
        PreviewImage.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// While selecting, the focus follows the nearest word so gaps between words still extend the
    /// selection; while panning, offsets move opposite to the drag, e.g. dragging 50 right from
    /// offset 200 scrolls to 150.
    /// </summary>
    private void PreviewImage_MouseMove(object sender, MouseEventArgs e)
    {
        if (_selectingPdfText)
        {
            var wordIndex = HitTestPdfWord(e.GetPosition(PreviewImage), nearest: true);
            if (wordIndex >= 0 && wordIndex != _selectionFocusWordIndex)
            {
                _selectionFocusWordIndex = wordIndex;
                UpdatePdfSelectionOverlay();
            }
            return;
        }

        if (!_panning)
        {
            return;
        }

        var position = e.GetPosition(PreviewScrollViewer);
        PreviewScrollViewer.ScrollToHorizontalOffset(Math.Max(0, _panHorizontalOffset - (position.X - _panStart.X)));
        PreviewScrollViewer.ScrollToVerticalOffset(Math.Max(0, _panVerticalOffset - (position.Y - _panStart.Y)));
    }

    /// <summary>
    /// Ends whichever drag is active and releases capture; after panning, UpdateInteractionHint
    /// restores the hand cursor replaced during the drag.
    /// </summary>
    private void PreviewImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_selectingPdfText)
        {
            _selectingPdfText = false;
            PreviewImage.ReleaseMouseCapture();
            e.Handled = true;
            return;
        }

        if (_panning)
        {
            _panning = false;
            PreviewImage.ReleaseMouseCapture();
            UpdateInteractionHint();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clicks anywhere in the scroll viewer, including outside the image, give the control focus
    /// for keyboard shortcuts.
    /// </summary>
    private void PreviewScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
    }

    /// <summary>
    /// Raised by the full-screen button and by double-clicking an image, with empty arguments.
    /// </summary>
    public event EventHandler? FullScreenRequested;

    /// <summary>
    /// Result passed from the worker thread back to RenderAsync; Image is frozen by LoadBitmap.
    /// </summary>
    private sealed record RenderedPage(BitmapSource Image, int PageCount, IReadOnlyList<PdfTextWord> TextWords);

    /// <summary>
    /// Bounds are fractions of the page from 0 to 1 with the origin at the top-left.
    /// </summary>
    private sealed record PdfTextWord(string Text, RectangleF Bounds);
}
