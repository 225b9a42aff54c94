using System.Windows;
using VelteLio.Application.Services.Assistant;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Forhåndsvisning av en kvittering i et eget vindu, valgfritt med analysegrunnlaget vist i tillegg -
/// kan veksles mellom fullskjerm og normal størrelse.
/// </summary>
public partial class ReceiptPreviewWindow : Window
{
    // Analysegrunnlaget som vises etter at kvitteringen er lastet. Null når det ikke finnes noe å vise.
    private readonly ReceiptAnalysisEvidence _evidence;
    private readonly string _path;

    internal ReceiptPreviewWindow(string path, ReceiptAnalysisEvidence evidence = null)
    {
        InitializeComponent();
        _path = path;
        _evidence = evidence;
        // Each request flips between maximized and normal, so the same event both enters and
        // leaves fullscreen; a minimized window goes to maximized.
        Preview.FullScreenRequested += (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        Loaded += async (_, _) =>
        {
            // Evidence is shown only after the receipt has finished loading, so it is never
            // applied to an empty preview.
            await Preview.LoadAsync(_path);
            if (_evidence != null) await Preview.ShowEvidenceAsync(_evidence);
        };
    }
}
