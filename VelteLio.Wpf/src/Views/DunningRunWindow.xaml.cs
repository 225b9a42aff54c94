/*
 * Lets the user preview dunning candidates up to a chosen date, tick which invoices to include and
 * run the dunning process for them. On load and on every refresh it re-reads the tenant's output
 * directory from settings and rebuilds the preview grid from the eligibility service. A run passes
 * the ticked, eligible invoice ids and that directory to the run service, then shows a summary and
 * rebuilds the preview. The caller can read `RunExecuted` afterwards to learn whether a run took
 * place.
 */
using System;
using System.Linq;
using System.Windows;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;
using VelteLio.Application.Services;

namespace VelteLio.Wpf.Views;

public partial class DunningRunWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// Holds the rows bound to the grid and is replaced as a whole on each preview load. It starts
    /// empty, so a run triggered before any load finds nothing to process.
    /// </summary>
    private System.Collections.Generic.List<RunRow> _rows = new System.Collections.Generic.List<RunRow>();

    /// <summary>
    /// Set once `Execute` has returned and never reset, so it stays true after later runs or
    /// preview failures.
    /// </summary>
    public bool RunExecuted { get; private set; }

    public DunningRunWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        ApplyLocalization();
        RunDatePicker.SelectedDate = System.DateTime.Today;
        // Mahnlauf darf nicht in die Zukunft datiert werden
        RunDatePicker.DisplayDateEnd = System.DateTime.Today;
        // The output directory and preview are loaded when the window is shown rather than in the
        // constructor. By then the date picker already holds its default date.
        Loaded += (_, __) => { RefreshOutputDirectory(); LoadCandidates(); };
    }

    private void ApplyLocalization()
    {
        Title = UiText.T("DunningRunTitle");
        CutoffDateLabel.Text = UiText.T("DunningCutoffDate");
        RefreshButton.Content = UiText.T("DunningRefreshPreview");
        RefreshButton.ToolTip = UiText.T("TipDunningRefreshPreview");
        OutputDirectoryLabel.Text = UiText.T("DunningOutputDirectoryLabel") + ":";
        OpenFolderButton.ToolTip = UiText.T("TipDunningOpenOutputDirectory");
        GenerateButton.Content = UiText.T("DunningGenerateSelected");
        GenerateButton.ToolTip = UiText.T("TipDunningGenerateSelected");
        CloseButton.Content = UiText.T("Close");
        SelectionColumn.Header = UiText.T("DunningColumnSelection");
        InvoiceColumn.Header = UiText.T("DunningColumnInvoice");
        CustomerColumn.Header = UiText.T("DunningColumnCustomer");
        DueDateColumn.Header = UiText.T("DunningColumnDueDate");
        DaysOverdueColumn.Header = UiText.T("DunningColumnDaysOverdue");
        OpenAmountColumn.Header = UiText.T("DunningColumnOpenAmount");
        CurrentLevelColumn.Header = UiText.T("DunningColumnCurrentLevel");
        NextLevelColumn.Header = UiText.T("DunningColumnNextLevel");
        FeeColumn.Header = UiText.T("DunningColumnFee");
        NewDeadlineColumn.Header = UiText.T("DunningColumnNewDeadline");
        NoteColumn.Header = UiText.T("DunningColumnNote");
    }

    /// <summary>
    /// Read from settings on every access, so later changes to the setting are picked up. It is
    /// empty when there is no tenant path, and callers treat empty as "no directory configured".
    /// </summary>
    private string OutputDirectory => string.IsNullOrWhiteSpace(_services.TenantPath)
        ? string.Empty
        : _services.Settings.LoadDunningOutputDirectory(_services.TenantPath);

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshOutputDirectory();
        LoadCandidates();
    }

    private void RefreshOutputDirectory()
    {
        string outputDirectory = OutputDirectory;
        OutputText.Text = outputDirectory;
        OpenFolderButton.IsEnabled = !string.IsNullOrWhiteSpace(outputDirectory);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The directory is read before the displayed text is refreshed, and this read value is the
        // one that gets opened.
        string outputDirectory = OutputDirectory;
        RefreshOutputDirectory();

        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            WindowHelpers.Info(this, UiText.T("DunningOutputDirectoryRequired"), UiText.T("DunningRunTitle"));
            return;
        }

        try
        {
            // Creates the folder if it does not exist yet, and does nothing if it does, so opening
            // a configured but not-yet-created folder still works.
            System.IO.Directory.CreateDirectory(outputDirectory);
            // `UseShellExecute` makes the shell open the folder path in the file browser instead
            // of trying to start it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outputDirectory)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("DunningOutputDirectory"));
        }
    }

    private void LoadCandidates()
    {
        try
        {
            // A cleared date picker falls back to today, and `.Date` drops the time part before
            // converting to `DateOnly`.
            System.DateOnly cutoffDate = System.DateOnly.FromDateTime((RunDatePicker.SelectedDate ?? System.DateTime.Today).Date);
            _rows = _services.DunningEligibility.BuildPreview(cutoffDate).Select(candidate => new RunRow(candidate)).ToList();
            Grid.ItemsSource = _rows;
        }
        catch (Exception ex)
        {
            // On failure the grid and rows are emptied, so a stale selection cannot be run against
            // a preview that failed to load.
            Grid.ItemsSource = null;
            _rows = new System.Collections.Generic.List<RunRow>();
            WindowHelpers.Error(this, ex, UiText.T("DunningPreviewTitle"));
        }
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Pushes any pending checkbox edit into `RunRow.Selected` before the selection is
            // read. Without it, the last box the user toggled could be ignored.
            Grid.CommitEdit();
            // A row must be both ticked and eligible, so any ineligible row that ends up ticked is
            // still left out.
            int[] selectedIds = _rows.Where(x => x.Selected && x.Eligible).Select(x => x.InvoiceId).ToArray();
            if (selectedIds.Length == 0)
            {
                WindowHelpers.Info(this, UiText.T("DunningNoInvoicesSelected"), UiText.T("DunningRunTitle"));
                return;
            }

            // The directory is re-read at run time, so a setting changed since the preview was
            // loaded is used.
            string outputDirectory = OutputDirectory;
            RefreshOutputDirectory();
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                WindowHelpers.Warning(this, UiText.T("DunningOutputDirectoryRequired"), UiText.T("DunningRunTitle"));
                return;
            }

            if (!WindowHelpers.Confirm(this, AppText.Format("DunningConfirmRun", selectedIds.Length), UiText.T("DunningStartTitle")))
                return;

            try
            {
                // Buttons stay disabled while the run executes synchronously. The `finally` block
                // re-enables them even if `Execute` throws, and the outer catch then reports the
                // error.
                Cursor = System.Windows.Input.Cursors.Wait;
                GenerateButton.IsEnabled = false;
                RefreshButton.IsEnabled = false;
                System.DateOnly runDate = System.DateOnly.FromDateTime((RunDatePicker.SelectedDate ?? System.DateTime.Today).Date);
                DunningRunResult result = _services.DunningRun.Execute(runDate, selectedIds, outputDirectory);
                RunExecuted = true; // Dokumente liegen auf Disk, auch wenn der Bericht scheitert

                // The report line shows either the report path or, if the report failed, its error
                // text.
                string report = string.IsNullOrWhiteSpace(result.ReportError)
                    ? AppText.Format("DunningReportCreated", result.ReportPath)
                    : AppText.Format("DunningReportFailed", result.ReportError);
                string summary = AppText.Format("DunningRunCompleted",
                    result.GeneratedCount, result.SkippedCount, result.TotalErrorCount, report);
                // Any error in the run turns the summary into a warning instead of an info
                // message.
                if (result.TotalErrorCount > 0)
                    WindowHelpers.Warning(this, summary, UiText.T("DunningRunTitle"));
                else
                    WindowHelpers.Info(this, summary, UiText.T("DunningRunTitle"));
                // Rebuilds the preview so processed invoices show their new state. If loading
                // fails, `LoadCandidates` reports that error itself.
                LoadCandidates();
            }
            finally
            {
                GenerateButton.IsEnabled = true;
                RefreshButton.IsEnabled = true;
                Cursor = null;
            }
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("DunningRunAction"));
        }
    }

    /// <summary>
    /// Wraps a candidate for grid binding, and only `Selected` is writable. Eligible candidates
    /// start ticked and ineligible ones start unticked.
    /// </summary>
    private sealed class RunRow
    {
        public RunRow(DunningCandidate candidate)
        {
            Candidate = candidate;
            Selected = candidate.IsEligible;
        }

        public DunningCandidate Candidate { get; }
        public int InvoiceId => Candidate.Invoice.Id;
        public bool Selected { get; set; }
        public bool Eligible => Candidate.IsEligible;
        public string InvoiceNo => Candidate.Invoice.InvoiceNo;
        public string Customer => Candidate.Invoice.Customer?.Name ?? string.Empty;
        public System.DateOnly DueDate => Candidate.Invoice.DueDate;
        public int DaysOverdue => Candidate.DaysOverdue;
        public decimal OpenAmount => Candidate.OpenAmount;
        public string CurrentLevel => DunningText.Level(Candidate.CurrentLevel);
        public string NextLevel => DunningText.Level(Candidate.Rule.Level);
        public decimal Fee => Candidate.Rule.Fee;
        public System.DateOnly NewDeadline => Candidate.PaymentDeadline;
        /// <summary>
        /// A candidate without a reason shows the generic localized "due" text.
        /// </summary>
        public string Reason => Candidate.Reason ?? UiText.T("DunningReasonDue");
    }
}
