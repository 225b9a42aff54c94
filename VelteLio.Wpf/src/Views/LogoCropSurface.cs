/*
 * Shows an image behind a fixed 3:1 frame and renders the framed part as a 300×100 PNG. The user
 * pans the image by dragging and zooms it with the wheel or the Zoom property. Three values drive
 * everything: the source bitmap, the zoom factor and the offset of the image centre from the frame
 * centre. GetCropRectangle derives the frame from the control size, and GetBaseScale and
 * GetImageRectangle place the image from zoom and offset. ClampOffset keeps the image covering the
 * frame after every change of size, zoom, source or drag, and CreateCroppedPng inverts the
 * placement through GetSourceRectangle.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public sealed class LogoCropSurface : FrameworkElement
{
    /// <summary>
    /// Output size in pixels; its 3:1 ratio also fixes the shape of the on-screen frame in
    /// GetCropRectangle.
    /// </summary>
    public const int OutputWidth = 300;
    public const int OutputHeight = 100;

    /// <summary>
    /// At zoom 1 the image just covers the frame, so going lower would expose empty frame area.
    /// </summary>
    private const double MinimumZoom = 1.0d;
    private const double MaximumZoom = 6.0d;

    private BitmapSource? _source;
    private double _zoom = MinimumZoom;
    /// <summary>
    /// Shift of the image centre from the frame centre in device-independent units, bounded by
    /// ClampOffset.
    /// </summary>
    private Vector _offset;
    private bool _isDragging;
    private Point _dragStart;
    /// <summary>
    /// Offset captured at mouse down, so each move sets the offset from the total pointer travel
    /// instead of adding up small steps.
    /// </summary>
    private Vector _offsetAtDragStart;

    public LogoCropSurface()
    {
        Focusable = true;
        // Clipping keeps a zoomed image, which can be much larger than the control, from drawing
        // outside it.
        ClipToBounds = true;
        Cursor = Cursors.Arrow;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        Loaded += LogoCropSurface_Loaded;
        Unloaded += LogoCropSurface_Unloaded;
    }

    public event EventHandler? ZoomChanged;

    public BitmapSource? Source
    {
        get => _source;
        set
        {
            // A new image starts over at zoom 1, centred, and ZoomChanged lets listeners show the
            // reset zoom.
            _source = value;
            _zoom = MinimumZoom;
            _offset = default;
            ClampOffset();
            InvalidateVisual();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public double Zoom
    {
        get => _zoom;
        set => SetZoom(value);
    }

    public void ResetView()
    {
        _zoom = MinimumZoom;
        _offset = default;
        ClampOffset();
        InvalidateVisual();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Example: a 1200×800 image in a 600×200 frame at zoom 1, centred, gives the source rectangle
    /// (0, 200, 1200, 400). Both scales are then 0.25, so the transform maps source pixel (0, 200)
    /// to output (0, 0) and (1200, 600) to (300, 100), and the render target keeps only what lands
    /// inside.
    /// </summary>
    public byte[] CreateCroppedPng()
    {
        if (_source is null)
        {
            throw new InvalidOperationException(UiText.T("LogoCropAreaUnavailable"));
        }

        var sourceRectangle = GetSourceRectangle();
        // Rect.Empty, returned when there is no usable frame, has negative-infinite size and fails
        // this test; a near-zero size would blow up the scales below.
        if (sourceRectangle.Width < 0.5 || sourceRectangle.Height < 0.5)
        {
            throw new InvalidOperationException(UiText.T("LogoCropAreaUnavailable"));
        }

        var scaleX = OutputWidth / sourceRectangle.Width;
        var scaleY = OutputHeight / sourceRectangle.Height;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var drawing = visual.RenderOpen())
        {
            var transform = new Matrix(scaleX, 0, 0, scaleY, -sourceRectangle.X * scaleX, -sourceRectangle.Y * scaleY);
            drawing.PushTransform(new MatrixTransform(transform));
            // Drawn at pixel size rather than DPI-based size, so the pixel coordinates from
            // GetSourceRectangle line up under the transform.
            drawing.DrawImage(_source, new Rect(0, 0, _source.PixelWidth, _source.PixelHeight));
            drawing.Pop();
        }

        var renderTarget = new RenderTargetBitmap(OutputWidth, OutputHeight, 96, 96, PixelFormats.Pbgra32);
        renderTarget.Render(visual);
        renderTarget.Freeze();

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(renderTarget));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var viewport = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(ResourceBrush("ElevatedSurfaceBrush", Brushes.DimGray), null, viewport);

        var crop = GetCropRectangle();
        if (_source is null || crop.Width < 1 || crop.Height < 1)
        {
            return;
        }

        // The checkerboard lies under the image and shows through its transparent pixels.
        DrawCheckerboard(dc, crop);

        var imageRectangle = GetImageRectangle(crop);
        dc.DrawImage(_source, imageRectangle);

        // Full-width bands above and below the frame, then left and right pieces at the frame's
        // height, darken the outside without covering any area twice.
        var overlayBrush = ResourceBrush("OverlayBrush", Brushes.Black);
        dc.DrawRectangle(overlayBrush, null, new Rect(0, 0, ActualWidth, crop.Top));
        dc.DrawRectangle(overlayBrush, null, new Rect(0, crop.Bottom, ActualWidth, Math.Max(0, ActualHeight - crop.Bottom)));
        dc.DrawRectangle(overlayBrush, null, new Rect(0, crop.Top, crop.Left, crop.Height));
        dc.DrawRectangle(overlayBrush, null, new Rect(crop.Right, crop.Top, Math.Max(0, ActualWidth - crop.Right), crop.Height));

        var border = new Pen(ResourceBrush("FocusBrush", Brushes.White), 2);
        dc.DrawRectangle(null, border, crop);

        // Cloned because a resource brush can be frozen or shared, and setting Opacity on it would
        // fail or change it everywhere.
        var thirdsBrush = ResourceBrush("TextPrimaryBrush", Brushes.White).CloneCurrentValue();
        thirdsBrush.Opacity = 0.55;
        var dashedPen = new Pen(thirdsBrush, 1);
        dashedPen.DashStyle = DashStyles.Dash;
        dc.DrawLine(dashedPen, new Point(crop.Left + crop.Width / 3, crop.Top), new Point(crop.Left + crop.Width / 3, crop.Bottom));
        dc.DrawLine(dashedPen, new Point(crop.Left + crop.Width * 2 / 3, crop.Top), new Point(crop.Left + crop.Width * 2 / 3, crop.Bottom));
        dc.DrawLine(dashedPen, new Point(crop.Left, crop.Top + crop.Height / 3), new Point(crop.Right, crop.Top + crop.Height / 3));
        dc.DrawLine(dashedPen, new Point(crop.Left, crop.Top + crop.Height * 2 / 3), new Point(crop.Right, crop.Top + crop.Height * 2 / 3));
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // The frame depends on the control size, so a resize can leave the old offset out of
        // range.
        ClampOffset();
        InvalidateVisual();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.ChangedButton != MouseButton.Left || _source is null)
        {
            return;
        }

        var point = e.GetPosition(this);
        if (!GetCropRectangle().Contains(point))
        {
            return;
        }

        Focus();
        _isDragging = true;
        _dragStart = point;
        _offsetAtDragStart = _offset;
        // Capture keeps move and up events arriving when the pointer leaves the control mid-drag.
        CaptureMouse();
        Cursor = Cursors.Hand;
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var point = e.GetPosition(this);
        if (!_isDragging)
        {
            Cursor = GetCropRectangle().Contains(point) ? Cursors.Hand : Cursors.Arrow;
            return;
        }

        var delta = point - _dragStart;
        // The image follows the pointer one to one, and ClampOffset stops it where an image edge
        // would reach the frame edge.
        _offset = _offsetAtDragStart + delta;
        ClampOffset();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        _isDragging = false;
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
        Cursor = GetCropRectangle().Contains(e.GetPosition(this)) ? Cursors.Hand : Cursors.Arrow;
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Capture can be lost without a mouse up, so the drag ends here as well.
        _isDragging = false;
        Cursor = Cursors.Arrow;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_source is null)
        {
            return;
        }

        // Each wheel event changes zoom by 0.1 whatever the size of Delta, with the pointer as the
        // anchor.
        var delta = e.Delta > 0 ? 0.10 : -0.10;
        SetZoom(_zoom + delta, e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the image point under the anchor at the same screen spot: its relative position in the
    /// old image rectangle is kept, and the offset is solved from GetImageRectangle's left = frame
    /// centre − width/2 + offset. Example: a point 0.25 across a 600-wide image at zoom 1 stays
    /// 0.25 across the 1200-wide image at zoom 2. Changes under 0.0001 are ignored.
    /// </summary>
    private void SetZoom(double value, Point? focalPoint = null)
    {
        var newZoom = Math.Clamp(value, MinimumZoom, MaximumZoom);
        if (Math.Abs(newZoom - _zoom) < 0.0001)
        {
            return;
        }

        var crop = GetCropRectangle();
        if (_source is null || crop.Width < 1 || crop.Height < 1)
        {
            _zoom = newZoom;
            ZoomChanged?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
            return;
        }

        var anchor = focalPoint is { } point && crop.Contains(point)
            ? point
            : new Point(crop.Left + crop.Width / 2, crop.Top + crop.Height / 2);
        var before = GetImageRectangle(crop);
        // The 0.5 fallback avoids dividing by a zero-size image.
        var relativeX = before.Width > 0 ? (anchor.X - before.Left) / before.Width : 0.5;
        var relativeY = before.Height > 0 ? (anchor.Y - before.Top) / before.Height : 0.5;

        _zoom = newZoom;
        var scale = GetBaseScale(crop) * _zoom;
        var imageWidth = _source.PixelWidth * scale;
        var imageHeight = _source.PixelHeight * scale;
        _offset = new Vector(
            anchor.X - relativeX * imageWidth - (crop.Left + crop.Width / 2 - imageWidth / 2),
            anchor.Y - relativeY * imageHeight - (crop.Top + crop.Height / 2 - imageHeight / 2));
        // Near the image edges, clamping can undo part of the anchoring so that the frame stays
        // covered.
        ClampOffset();
        InvalidateVisual();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Largest 3:1 rectangle that fits after a 28-unit margin on each side, centred. Example: a
    /// 656×356 control leaves 600×300, and the width is min(600, 300×3) = 600 and the height 200,
    /// placed at (28, 78).
    /// </summary>
    private Rect GetCropRectangle()
    {
        var availableWidth = Math.Max(0, ActualWidth - 56);
        var availableHeight = Math.Max(0, ActualHeight - 56);
        if (availableWidth < 3 || availableHeight < 1)
        {
            return Rect.Empty;
        }

        var width = Math.Min(availableWidth, availableHeight * (OutputWidth / (double)OutputHeight));
        var height = width / (OutputWidth / (double)OutputHeight);
        return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
    }

    /// <summary>
    /// The larger fit ratio makes the image cover the frame on both axes at zoom 1. Example: a
    /// 1200×800 image in a 600×200 frame gives max(0.5, 0.25) = 0.5, which is 600×400 with the
    /// extra height hidden.
    /// </summary>
    private double GetBaseScale(Rect crop)
    {
        if (_source is null || _source.PixelWidth <= 0 || _source.PixelHeight <= 0)
        {
            return 1;
        }

        return Math.Max(crop.Width / _source.PixelWidth, crop.Height / _source.PixelHeight);
    }

    private Rect GetImageRectangle(Rect crop)
    {
        if (_source is null)
        {
            return Rect.Empty;
        }

        var scale = GetBaseScale(crop) * _zoom;
        var width = _source.PixelWidth * scale;
        var height = _source.PixelHeight * scale;
        var left = crop.Left + crop.Width / 2 - width / 2 + _offset.X;
        var top = crop.Top + crop.Height / 2 - height / 2 + _offset.Y;
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Limits the offset to half the image's overhang past the frame on each axis. With the 600×400
    /// image in a 600×200 frame, X is held at 0 and Y at −100 to 100.
    /// </summary>
    private void ClampOffset()
    {
        if (_source is null)
        {
            _offset = default;
            return;
        }

        var crop = GetCropRectangle();
        if (crop.Width < 1 || crop.Height < 1)
        {
            return;
        }

        var scale = GetBaseScale(crop) * _zoom;
        var imageWidth = _source.PixelWidth * scale;
        var imageHeight = _source.PixelHeight * scale;
        var maxX = Math.Max(0, (imageWidth - crop.Width) / 2);
        var maxY = Math.Max(0, (imageHeight - crop.Height) / 2);
        _offset = new Vector(
            Math.Clamp(_offset.X, -maxX, maxX),
            Math.Clamp(_offset.Y, -maxY, maxY));
    }

    /// <summary>
    /// Subtracts the image position and divides by its scale to map the frame into source pixels.
    /// In the example, the image at (28, −22) with scale 0.5 maps the frame at (28, 78) to (0, 200,
    /// 1200, 400). Clamping keeps rounding from reaching outside the bitmap.
    /// </summary>
    private Rect GetSourceRectangle()
    {
        if (_source is null)
        {
            return Rect.Empty;
        }

        var crop = GetCropRectangle();
        var imageRectangle = GetImageRectangle(crop);
        if (crop.Width < 1 || crop.Height < 1 || imageRectangle.Width < 1 || imageRectangle.Height < 1)
        {
            return Rect.Empty;
        }

        var sourceScaleX = imageRectangle.Width / _source.PixelWidth;
        var sourceScaleY = imageRectangle.Height / _source.PixelHeight;
        if (sourceScaleX <= 0 || sourceScaleY <= 0)
        {
            return Rect.Empty;
        }

        var raw = new Rect(
            (crop.Left - imageRectangle.Left) / sourceScaleX,
            (crop.Top - imageRectangle.Top) / sourceScaleY,
            crop.Width / sourceScaleX,
            crop.Height / sourceScaleY);

        var left = Math.Clamp(raw.X, 0, _source.PixelWidth);
        var top = Math.Clamp(raw.Y, 0, _source.PixelHeight);
        var right = Math.Clamp(raw.Right, left, _source.PixelWidth);
        var bottom = Math.Clamp(raw.Bottom, top, _source.PixelHeight);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Fills the light colour, then paints dark 10-unit cells where row plus column is odd, cutting
    /// the last row and column at the edge.
    /// </summary>
    private void DrawCheckerboard(DrawingContext dc, Rect rectangle)
    {
        var dark = ResourceBrush("SurfaceSecondaryBrush", Brushes.LightGray);
        var light = ResourceBrush("SurfaceBrush", Brushes.White);
        dc.DrawRectangle(light, null, rectangle);
        const double size = 10;
        var rows = (int)Math.Ceiling(rectangle.Height / size);
        var columns = (int)Math.Ceiling(rectangle.Width / size);
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                if (((row + column) % 2) == 0)
                {
                    continue;
                }

                var x = rectangle.Left + column * size;
                var y = rectangle.Top + row * size;
                dc.DrawRectangle(dark, null, new Rect(x, y, Math.Min(size, rectangle.Right - x), Math.Min(size, rectangle.Bottom - y)));
            }
        }
    }

    private void LogoCropSurface_Loaded(object sender, RoutedEventArgs e)
    {
        // Attached on load and detached on unload, so only a surface in the tree repaints on theme
        // changes.
        ThemeManager.ThemeChanged += ThemeManager_ThemeChanged;
    }

    private void LogoCropSurface_Unloaded(object sender, RoutedEventArgs e)
    {
        ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;
    }

    private void ThemeManager_ThemeChanged(object? sender, EventArgs e)
    {
        // WPF elements may only be used on their dispatcher thread, so a call from another thread
        // is posted there.
        if (Dispatcher.CheckAccess())
        {
            InvalidateVisual();
        }
        else
        {
            _ = Dispatcher.BeginInvoke(() => InvalidateVisual());
        }
    }

    /// <summary>
    /// The fallback keeps the surface drawable when no resource has the key.
    /// </summary>
    private Brush ResourceBrush(string key, Brush fallback)
    {
        return TryFindResource(key) as Brush
            ?? System.Windows.Application.Current?.TryFindResource(key) as Brush
            ?? fallback;
    }
}
