using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VelteLio.Domain;
using VelteLio.Application.Services;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Lists persisted dunning PDFs for one invoice and offers lightweight file-system actions.
/// </summary>
public partial class DunningDocumentsWindow : Window
{
    /// <summary>
    /// Lists an invoice's saved dunning documents. Only the regenerate action writes to disk.
    /// </summary>
    private readonly AppServices _services;
    private readonly int _invoiceId;
    private readonly string? _preferredOutputDirectory;
    private List<DocumentRow> _rows = [];

    /// <summary>Initializes the document list for one invoice.</summary>
    /// <param name="services">Tenant-scoped application services.</param>
    /// <param name="invoiceId">Invoice identifier.</param>
    /// <param name="invoiceNo">Invoice number shown in the title.</param>
    public DunningDocumentsWindow(AppServices services, int invoiceId, string invoiceNo)
    {
        _services = services;
        _invoiceId = invoiceId;
        InitializeComponent();
        Title = AppText.Format("DunningDocumentsForInvoiceTitle", invoiceNo);
        // Null only if the column failed to connect; the guard leaves the header empty rather than
        // throwing.
        if (ErrorColumn != null) ErrorColumn.Header = UiText.T("DunningColumnError");
        // With no tenant path the settings are not read and the link text stays empty.
        _preferredOutputDirectory = string.IsNullOrWhiteSpace(_services.TenantPath)
            ? string.Empty
            : _services.Settings.LoadDunningOutputDirectory(_services.TenantPath);
        OutputText.Text = _preferredOutputDirectory;
        // Loading waits for Loaded so that error dialogs have a shown owner window.
        Loaded += (_, _) => LoadDocuments();
    }

    /// <summary>Gets the selected document row or <see langword="null"/>.</summary>
    private DocumentRow? Selected => Grid?.SelectedItem as DocumentRow;

    /// <summary>Reloads all documents for the current invoice.</summary>
    /// <param name="preferredDocumentId">Optional document that should remain selected if it still exists.</param>
    private void LoadDocuments(int? preferredDocumentId = null)
    {
        try
        {
            // PdfPath stays null unless both the file name and the directory were stored, so open
            // actions report "not available".
            _rows = _services.DunningRepository.GetDocuments(_invoiceId).Select(x => new DocumentRow
            {
                Id = x.Id,
                ReminderDate = x.ReminderDate,
                Level = DunningText.Level(x.Level),
                OpenBeforeFee = x.OpenAmountBeforeFee,
                Fee = x.Fee,
                TotalDue = x.TotalDue,
                Deadline = x.PaymentDeadline,
                Status = DunningText.DocumentStatus(x.Status),
                PdfPath = string.IsNullOrWhiteSpace(x.PdfFileName) || string.IsNullOrWhiteSpace(x.OutputDirectory)
                    ? null
                    : Path.Combine(x.OutputDirectory, x.PdfFileName),
                OutputDirectory = x.OutputDirectory,
                CanRegenerate = x.CanRegenerate,
                IsCompleted = x.Status == DunningDocumentStatus.Completed,
                Error = x.ErrorMessage
            }).ToList();
            Grid.ItemsSource = _rows;
            EmptyPanel.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // After a reload the given document is selected again; if it is gone, nothing is
            // selected.
            if (preferredDocumentId is not null)
            {
                var row = _rows.FirstOrDefault(x => x.Id == preferredDocumentId.Value);
                if (row is not null)
                {
                    Grid.SelectedItem = row;
                    Grid.ScrollIntoView(row);
                }
            }
            UpdateActions();
        }
        catch (Exception ex)
        {
            // On failure the grid is cleared and the empty panel shown, so old rows are never
            // acted on.
            _rows = [];
            Grid.ItemsSource = null;
            EmptyPanel.Visibility = Visibility.Visible;
            UpdateActions();
            WindowHelpers.Error(this, ex, UiText.T("DunningLoadDocumentsErrorTitle"));
        }
    }

    /// <summary>Refreshes selection-dependent button state.</summary>
    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActions();

    /// <summary>Opens the selected file location.</summary>
    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ignores double-clicks on headers or empty space, which would otherwise act on the
        // previous selection.
        if (e.OriginalSource is not DependencyObject origin ||
            ItemsControl.ContainerFromElement(Grid, origin) is not DataGridRow)
        {
            return;
        }

        if (Selected is { } row)
        {
            OpenDocumentLocation(row);
        }
    }

    /// <summary>Enables only applicable actions.</summary>
    private void UpdateActions()
    {
        // Guards SelectionChanged firing during InitializeComponent, before the buttons exist.
        if (OpenButton is null)
        {
            return;
        }

        var selected = Selected;
        OpenButton.IsEnabled = selected is not null;
        // Regenerate is enabled only for completed rows in a writable tenant. Open is enabled for
        // any selected row.
        RegenerateButton.IsEnabled = selected?.IsCompleted == true && !_services.IsReadOnly;
    }

    /// <summary>Starts the default PDF viewer for the selected completed document.</summary>
    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(row.PdfPath) || !File.Exists(row.PdfPath))
        {
            WindowHelpers.Info(this, UiText.T("DunningPdfNotAvailable"), UiText.T("DunningDocumentTitle"));
            return;
        }

        try
        {
            WindowHelpers.OpenFile(row.PdfPath);
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("DunningOpenDocumentTitle"));
        }
    }

    /// <summary>Selects the existing PDF file in Explorer; no PDF is generated.</summary>
    /// <param name="row">Selected document row.</param>
    private void OpenDocumentLocation(DocumentRow row)
    {
        if (string.IsNullOrWhiteSpace(row.PdfPath) || !File.Exists(row.PdfPath))
        {
            WindowHelpers.Info(this, UiText.T("DunningPdfNotAvailable"), UiText.T("DunningDocumentTitle"));
            return;
        }

        try
        {
            // The path is quoted so that folders with spaces or commas still select the file.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{row.PdfPath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("DunningOpenDocumentTitle"));
        }
    }

    /// <summary>Opens the configured folder in Windows Explorer.</summary>
    private void OutputPath_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_preferredOutputDirectory))
        {
            WindowHelpers.Info(this, UiText.T("DunningOutputDirectoryRequired"), UiText.T("DunningDocumentTitle"));
            return;
        }

        try
        {
            // The configured folder is created first so that opening it does not fail on a new
            // setup.
            Directory.CreateDirectory(_preferredOutputDirectory);
            Process.Start(new ProcessStartInfo(_preferredOutputDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("DunningOutputDirectory"));
        }
    }

    /// <summary>Regenerates the selected historical PDF from its immutable source payload.</summary>
    private void Regenerate_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row)
        {
            return;
        }

        // Checked again here even though the button state already checks for completion, because
        // CanRegenerate is separate and the read-only state is checked anew.
        if (!row.CanRegenerate)
        {
            WindowHelpers.Info(this, UiText.T("DunningRegenerateLegacyUnavailable"), UiText.T("DunningRegenerateTitle"));
            return;
        }

        if (_services.IsReadOnly)
        {
            WindowHelpers.Info(this, UiText.T("TenantReadOnlyShort"), "QR Faktura");
            return;
        }

        // A null or empty result means the folder dialog was cancelled.
        var outputDirectory = ResolveRegenerationDirectory(row);
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            return;
        }

        string fileName;
        try
        {
            fileName = _services.DunningRepository.GetSourceSnapshot(row.Id).PdfFileName;
            // The stored name must be a bare file name. A value with directory parts, such as
            // "..\x.pdf", is rejected so it cannot write outside the output folder.
            if (string.IsNullOrWhiteSpace(fileName) || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
            {
                throw new InvalidDataException(AppText.T("ErrorDunningStoredFileNameInvalid"));
            }
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("DunningRegenerateTitle"));
            return;
        }

        // Overwrite is passed only after the user confirms. A file that appears between this check
        // and the write is left to the regeneration service.
        var overwrite = false;
        var predictedPath = Path.Combine(outputDirectory, fileName);
        if (File.Exists(predictedPath))
        {
            if (!WindowHelpers.Confirm(this, AppText.Format("DunningRegenerateConfirmOverwrite", fileName), UiText.T("DunningRegenerateTitle")))
            {
                return;
            }

            overwrite = true;
        }

        try
        {
            var result = _services.DunningRegeneration.Regenerate(row.Id, outputDirectory, overwrite);
            // Reloads before the message, keeping the regenerated row selected so the grid shows
            // the new status.
            LoadDocuments(row.Id);
            // A null hash result means there was no original hash to compare against.
            var message = result.HashMatchesOriginal switch
            {
                true => AppText.Format("DunningRegenerateCompletedHashVerified", result.PdfPath),
                false => AppText.Format("DunningRegenerateCompletedHashChanged", result.PdfPath),
                null => AppText.Format("DunningRegenerateCompleted", result.PdfPath)
            };
            // A changed hash is shown as a warning because the regenerated PDF differs from the
            // one first issued.
            if (result.HashMatchesOriginal == false)
            {
                WindowHelpers.Warning(this, message, UiText.T("DunningRegenerateTitle"));
            }
            else
            {
                WindowHelpers.Info(this, message, UiText.T("DunningRegenerateTitle"));
            }
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("DunningRegenerateTitle"));
        }
    }

    /// <summary>Uses the settings folder and asks only when that folder is not configured.</summary>
    /// <param name="row">Selected document row.</param>
    /// <returns>Destination directory, or <see langword="null"/> if the user cancels.</returns>
    private string? ResolveRegenerationDirectory(DocumentRow row)
    {
        // The configured folder wins over the folder the document was first saved to. The user is
        // asked only when both are blank.
        var configured = string.IsNullOrWhiteSpace(_preferredOutputDirectory) ? row.OutputDirectory : _preferredOutputDirectory;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        return WindowHelpers.ChooseFolder(this, UiText.T("DunningRegenerateFolderDialogDescription"));
    }

    /// <summary>Display projection for saved document rows.</summary>
    private sealed class DocumentRow
    {
        /// <summary>Gets the persisted document identifier.</summary>
        public int Id { get; init; }
        /// <summary>Gets the immutable reminder date.</summary>
        public DateOnly ReminderDate { get; init; }
        /// <summary>Gets the localized reminder level.</summary>
        public string Level { get; init; } = string.Empty;
        /// <summary>Gets the immutable outstanding amount at the reminder date.</summary>
        public decimal OpenBeforeFee { get; init; }
        /// <summary>Gets the immutable collection expense included in the reminder.</summary>
        public decimal Fee { get; init; }
        /// <summary>Gets the immutable total requested amount.</summary>
        public decimal TotalDue { get; init; }
        /// <summary>Gets the immutable payment deadline.</summary>
        public DateOnly Deadline { get; init; }
        /// <summary>Gets the localized generation status.</summary>
        public string Status { get; init; } = string.Empty;
        /// <summary>Gets the resolved PDF path for completed rows.</summary>
        public string? PdfPath { get; init; }
        /// <summary>Gets the persisted output directory.</summary>
        public string? OutputDirectory { get; init; }
        /// <summary>Gets a value indicating whether immutable source payload regeneration is available.</summary>
        public bool CanRegenerate { get; init; }
        /// <summary>Gets a value indicating whether the row contains a completed PDF.</summary>
        public bool IsCompleted { get; init; }
        /// <summary>Gets the persisted failure message.</summary>
        public string? Error { get; init; }
    }
}
