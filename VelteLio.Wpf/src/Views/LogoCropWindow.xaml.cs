/*
 * Runs the logo crop dialog and loads logo files or Base64 text as upright, frozen bitmaps for it.
 * The window gives its image to a LogoCropSurface and keeps a percent slider and label in step
 * with the surface's zoom in both directions. On Apply it stores the surface's PNG in
 * CroppedPngBytes and sets DialogResult. CompanyLogoImageProcessor decodes with System.Drawing,
 * enforces size limits, applies the EXIF orientation and re-encodes to PNG for WPF.
 */
using System.IO;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;
using VelteLio.Application.Services;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class LogoCropWindow : Window
{
    /// <summary>
    /// Set while SyncZoomUi writes the slider, so the resulting ValueChanged isn't applied back to
    /// the surface.
    /// </summary>
    private bool _syncingZoom;

    public LogoCropWindow(BitmapSource sourceImage, string? sourceName = null)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        InitializeComponent();
        Title = UiText.T("LogoCropTitle");
        TitleText.Text = UiText.T("LogoCropTitle");
        HintText.Text = string.IsNullOrWhiteSpace(sourceName)
            ? UiText.T("LogoCropHint")
            : $"{UiText.T("LogoCropHint")}  {UiText.T("LogoCropSource")}: {sourceName}";
        ZoomLabel.Text = UiText.T("LogoCropZoom");
        ResetButton.Content = UiText.T("LogoCropReset");
        ApplyButton.Content = UiText.T("LogoCropApply");
        CancelButton.Content = UiText.T("Cancel");
        // Assigning Source raises ZoomChanged before the handler is attached, hence the explicit
        // SyncZoomUi call at the end.
        CropSurface.Source = sourceImage;
        CropSurface.ZoomChanged += CropSurface_ZoomChanged;
        Loaded += (_, _) => CropSurface.Focus();
        SyncZoomUi();
    }

    public byte[]? CroppedPngBytes { get; private set; }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during InitializeComponent before the named elements are assigned.
        if (_syncingZoom || CropSurface is null || ZoomSlider is null || ZoomValueText is null)
        {
            return;
        }

        CropSurface.Zoom = ZoomSlider.Value / 100.0d;
        SyncZoomUi();
    }

    private void Minus_Click(object sender, RoutedEventArgs e)
    {
        SetZoomFromUi(CropSurface.Zoom - 0.10d);
    }

    private void Plus_Click(object sender, RoutedEventArgs e)
    {
        SetZoomFromUi(CropSurface.Zoom + 0.10d);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        CropSurface.ResetView();
        SyncZoomUi();
    }

    private void CropSurface_ZoomChanged(object? sender, EventArgs e)
    {
        SyncZoomUi();
    }

    private void SetZoomFromUi(double zoom)
    {
        // Same 0.1 step as a wheel event, within the surface's 1 to 6 range.
        CropSurface.Zoom = Math.Clamp(zoom, 1.0d, 6.0d);
        SyncZoomUi();
    }

    private void SyncZoomUi()
    {
        if (CropSurface is null || ZoomSlider is null || ZoomValueText is null)
        {
            return;
        }

        _syncingZoom = true;
        try
        {
            // The slider shows percent and is written only on a change above 0.01. Example: zoom
            // 1.234 gives slider 123.4 and text "123 %".
            var sliderValue = Math.Clamp(CropSurface.Zoom * 100.0d, ZoomSlider.Minimum, ZoomSlider.Maximum);
            if (Math.Abs(ZoomSlider.Value - sliderValue) > 0.01)
            {
                ZoomSlider.Value = sliderValue;
            }

            ZoomValueText.Text = $"{Math.Round(sliderValue).ToString("0", UiText.Culture)} %";
        }
        finally
        {
            _syncingZoom = false;
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // On any failure, including no usable crop area, CroppedPngBytes and DialogResult stay
            // unset, and the dialog stays open with the message shown.
            CroppedPngBytes = CropSurface.CreateCroppedPng();
            DialogResult = true;
        }
        catch (Exception exception)
        {
            AppLog.Error(exception);
            ThemeMessageBox.Show(
                this,
                exception.Message,
                UiText.T("LogoCropTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}

internal static class CompanyLogoImageProcessor
{
    /// <summary>
    /// The pixel product is computed as long so large dimensions cannot overflow int.
    /// </summary>
    private const long MaximumInputBytes = 20L * 1024L * 1024L;
    private const long MaximumDecodedPixels = 60_000_000L;
    private const int ExifOrientationId = 0x0112;

    /// <summary>
    /// Missing, empty or over-20 MiB files are rejected before decoding. ArgumentException and
    /// OutOfMemoryException from decoding become an InvalidOperationException that carries the
    /// original as its inner exception. Other InvalidOperationExceptions are rethrown unchanged,
    /// and IO errors propagate.
    /// </summary>
    public static BitmapSource LoadNormalized(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var info = new FileInfo(filePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException(UiText.T("LogoFileNotFound"), filePath);
        }

        if (info.Length <= 0 || info.Length > MaximumInputBytes)
        {
            throw new InvalidOperationException(UiText.T("LogoTooLarge"));
        }

        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var image = System.Drawing.Image.FromStream(stream, useEmbeddedColorManagement: true, validateImageData: true);
            if ((long)image.Width * image.Height > MaximumDecodedPixels)
            {
                throw new InvalidOperationException(UiText.T("LogoDimensionsTooLarge"));
            }

            ApplyExifOrientation(image);
            return ToBitmapSource(image);
        }
        catch (InvalidOperationException exception)
        {
            AppLog.Error(exception);
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or OutOfMemoryException)
        {
            var wrapped = new InvalidOperationException(UiText.T("LogoInvalidImage"), exception);
            AppLog.Error("Logo image decoding failed.", wrapped);
            throw wrapped;
        }
    }

    /// <summary>
    /// Returns null instead of throwing for blank input, too many pixels or any failure, including
    /// malformed Base64.
    /// </summary>
    public static BitmapSource? DecodeBase64(string? logoBase64)
    {
        if (string.IsNullOrWhiteSpace(logoBase64))
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(logoBase64), writable: false);
            using var image = System.Drawing.Image.FromStream(stream, useEmbeddedColorManagement: true, validateImageData: true);
            if ((long)image.Width * image.Height > MaximumDecodedPixels)
            {
                return null;
            }

            ApplyExifOrientation(image);
            return ToBitmapSource(image);
        }
        catch (Exception exception)
        {
            AppLog.Error(exception);
            return null;
        }
    }

    /// <summary>
    /// OnLoad makes EndInit read the whole PNG stream, so it can be disposed on return. Freeze
    /// allows use from other threads.
    /// </summary>
    private static BitmapSource ToBitmapSource(System.Drawing.Image image)
    {
        using var bitmap = new Bitmap(image);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.StreamSource = stream;
        source.EndInit();
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Rotates or flips in place so later steps see the image upright. Values 1, missing or unknown
    /// leave it as is, and an ArgumentException leaves it as decoded.
    /// </summary>
    private static void ApplyExifOrientation(System.Drawing.Image image)
    {
        try
        {
            if (!image.PropertyIdList.Contains(ExifOrientationId))
            {
                return;
            }

            var value = image.GetPropertyItem(ExifOrientationId)?.Value;
            if (value is null || value.Length == 0)
            {
                return;
            }

            var flip = value[0] switch
            {
                2 => RotateFlipType.RotateNoneFlipX,
                3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.RotateNoneFlipY,
                5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone,
                7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone
            };
            if (flip != RotateFlipType.RotateNoneFlipNone)
            {
                image.RotateFlip(flip);
            }
        }
        catch (ArgumentException exception)
        {
            AppLog.Error(exception);
        }
    }
}
