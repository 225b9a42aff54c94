/*
 * Queues receipt files, runs receipt analysis on them, lets the user review and correct the
 * extracted booking fields, and then either saves each approved receipt as a financial entry
 * (batch mode) or hands one reviewed entry back to the caller (single-review mode). Files become
 * ReceiptItem rows carrying a SHA-256 hash and duplicate flags. ApplyAnalysis merges analysis
 * results into each row's Entry, LoadEditor copies a row into the editor controls, and
 * CaptureEditor writes the controls back. The _current item, the _loadingEditor guard and the
 * _busy flag are shared by nearly every handler. Approval (the "visa") stores a fingerprint of the
 * captured values, and any later edit clears it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class FinancialReceiptBatchImportWindow : Window
{
    private readonly AppServices _services;
    private readonly FinancialEntryType _entryType;
    private readonly int _year;
    /// <summary>
    /// Fixed by the constructor that was used. When true, the window works on exactly one preloaded
    /// item: adding, removing, navigating and dropping files are disabled, and Complete returns the
    /// entry instead of saving it.
    /// </summary>
    private readonly bool _singleReviewMode;
    /// <summary>
    /// Bound as the grid's ItemsSource, so adding or removing here changes the visible queue
    /// directly. Rows leave the list when they are removed or after a successful save.
    /// </summary>
    private readonly ObservableCollection<ReceiptItem> _items = [];
    private readonly ReceiptAnalysisService _analysis = new();
    /// <summary>
    /// PNG files written by clipboard paste. They are deleted when the window closes.
    /// </summary>
    private readonly List<string> _temporaryClipboardFiles = [];
    /// <summary>
    /// Acquired lazily by the first real analysis run and reused by later runs. It is only released
    /// in DisposeAnalysisRuntime when the window closes.
    /// </summary>
    private ReceiptAnalysisRuntimeLease? _analysisRuntime;
    /// <summary>
    /// Non-null only while AnalyzeItemsAsync is running. Closing the window cancels it, which ends
    /// an analysis that is still in progress.
    /// </summary>
    private CancellationTokenSource? _analysisCts;
    /// <summary>
    /// The item whose values are currently shown in the editor. It can briefly differ from the grid
    /// selection, which is why the selection handler captures the old _current before switching.
    /// </summary>
    private ReceiptItem? _current;
    /// <summary>
    /// Set while the selection handler runs, including while the preview loads, so re-entrant
    /// selection events are ignored.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// Set while LoadEditor fills the controls. The change handlers check it so that programmatic
    /// filling does not clear the visa or the VAT review flag.
    /// </summary>
    private bool _loadingEditor;
    /// <summary>
    /// True during analysis. It disables the queue, the editor and the action buttons, and makes
    /// AddFiles and AnalyzeItemsAsync return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The field whose evidence was last shown because its editor got keyboard focus. The large
    /// preview uses it to open with the same highlight.
    /// </summary>
    private ReceiptAnalysisField? _activeEvidenceField;

    /// <summary>
    /// Set to true after any successful save in batch mode and never reset, so the caller can tell
    /// whether anything was written.
    /// </summary>
    public bool HasSavedEntries { get; private set; }

    /// <summary>
    /// Filled only by Complete_Click in single-review mode, as a copy of the reviewed item's entry.
    /// </summary>
    internal FinancialEntry? ReviewedEntry { get; private set; }

    /// <summary>
    /// Opens the window in batch mode with an empty queue.
    /// </summary>
    public FinancialReceiptBatchImportWindow(AppServices services, FinancialEntryType entryType, int year)
        : this(services, entryType, year, false, null, null, null)
    {
    }

    /// <summary>
    /// Opens the window in single-review mode. The path, analysis result and seed entry are
    /// required and are checked for null or blank in the private constructor.
    /// </summary>
    internal FinancialReceiptBatchImportWindow(
        AppServices services,
        FinancialEntryType entryType,
        int year,
        string initialReceiptPath,
        ReceiptAnalysisResult initialAnalysis,
        FinancialEntry seedEntry)
        : this(services, entryType, year, true, initialReceiptPath, initialAnalysis, seedEntry)
    {
    }

    /// <summary>
    /// Shared setup for both modes. It localizes and shows or hides controls according to the entry
    /// type and the mode, then either loads the single receipt or an empty editor. Only the two
    /// entry types checked below are accepted.
    /// </summary>
    private FinancialReceiptBatchImportWindow(
        AppServices services,
        FinancialEntryType entryType,
        int year,
        bool singleReviewMode,
        string? initialReceiptPath,
        ReceiptAnalysisResult? initialAnalysis,
        FinancialEntry? seedEntry)
    {
        // This check runs before InitializeComponent, so an unsupported type throws before any
        // control is created.
        if (entryType is not (FinancialEntryType.OtherIncome or FinancialEntryType.Expense))
        {
            throw new ArgumentOutOfRangeException(nameof(entryType));
        }

        InitializeComponent();
        _services = services;
        _entryType = entryType;
        _year = year;
        _singleReviewMode = singleReviewMode;
        Title = singleReviewMode
            ? UiText.T("ReceiptAnalysisTitle")
            : entryType == FinancialEntryType.Expense
                ? UiText.T("FinancialBatchExpenseTitle")
                : UiText.T("FinancialBatchIncomeTitle");
        CounterpartyLabel.Text = entryType == FinancialEntryType.Expense
            ? UiText.T("FinancialPaidTo")
            : UiText.T("FinancialFromWhom");
        // Categories apply only to expenses. For income the panel, the box and the grid row are
        // all collapsed, with the row height set to zero so no empty space remains.
        CategoryPanel.Visibility = entryType == FinancialEntryType.Expense
            ? Visibility.Visible
            : Visibility.Collapsed;
        CategoryBox.Visibility = entryType == FinancialEntryType.Expense
            ? Visibility.Visible
            : Visibility.Collapsed;
        CategoryRow.Height = entryType == FinancialEntryType.Expense
            ? GridLength.Auto
            : new GridLength(0);
        CategoryBox.ItemsSource = FinancialUi.ExpenseCategories();
        PaymentMethodBox.ItemsSource = FinancialUi.PaymentMethods(_entryType == FinancialEntryType.Expense);
        QueueGrid.ItemsSource = _items;
        ReceiptsHeaderText.Text = UiText.T("FinancialBatchReceipts");
        DetailHeadlineText.Text = UiText.T("FinancialBatchNoSelection");
        PreviewHeaderText.Text = UiText.T("FinancialBatchPreview");
        // Section headers are upper-cased with the UI culture rather than the invariant culture.
        ReceiptDataHeaderText.Text = UiText.T("FinancialBatchSectionReceiptData").ToUpper(UiText.Culture);
        BookingHeaderText.Text = UiText.T("FinancialBatchSectionBooking").ToUpper(UiText.Culture);
        TaxesHeaderText.Text = UiText.T("FinancialBatchSectionTaxes").ToUpper(UiText.Culture);
        DropTitleText.Text = UiText.T("FinancialBatchEmptyDropTitle");
        DropAllowedText.Text = UiText.T("FinancialBatchEmptyDropAllowedFiles");
        DropFormatsText.Text = UiText.T("FinancialBatchEmptyDropFormats");
        InsertHintText.Text = UiText.T("FinancialBatchInsertVisualHint");
        AddFilesButton.Content = UiText.T("FinancialBatchAddFiles");
        RemoveButton.Content = UiText.T("Remove");
        AnalyzeButton.Content = UiText.T("FinancialBatchAnalyze");
        PreviousButton.Content = UiText.T("FinancialBatchPrevious");
        NextButton.Content = UiText.T("FinancialBatchNext");
        SkipButton.Content = UiText.T("FinancialBatchSkip");
        VatIncludedCheck.Content = UiText.T("FinancialVatIncluded");
        VatBreakdownButton.Content = UiText.T("FinancialVatMultiple");
        AddFilesButton.Visibility = singleReviewMode ? Visibility.Collapsed : Visibility.Visible;
        RemoveButton.Visibility = singleReviewMode ? Visibility.Collapsed : Visibility.Visible;
        // The analyze-all button is always collapsed, although SetBusy and the constructor still
        // toggle its IsEnabled.
        AnalyzeAllButton.Visibility = Visibility.Collapsed;
        PreviousButton.Visibility = singleReviewMode ? Visibility.Collapsed : Visibility.Visible;
        SkipButton.Visibility = singleReviewMode ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Visibility = singleReviewMode ? Visibility.Collapsed : Visibility.Visible;
        CompleteButton.Visibility = singleReviewMode ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Content = UiText.T("Close");
        // The close button appears only in batch mode and only when the UI test runtime is
        // enabled.
        CloseButton.Visibility = !singleReviewMode && UiTestRuntime.IsEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        VisaButton.Content = singleReviewMode
            ? UiText.T("FinancialBatchVisa")
            : UiText.T("FinancialBatchVisaAndCreate");
        CompleteButton.Content = UiText.T("ReceiptAnalysisTakeOver");
        AnalyzeButton.IsEnabled = true;
        AnalyzeAllButton.IsEnabled = true;
        // Dropping is disabled in single-review mode. The drag and drop handlers also check the
        // mode themselves.
        AllowDrop = !singleReviewMode;
        // A full-screen request from the embedded preview opens the same large preview as the
        // button, including the active evidence highlight.
        Preview.FullScreenRequested += (_, _) => OpenLargePreview();
        if (singleReviewMode)
        {
            AiStrip.Visibility = Visibility.Collapsed;
            AiStripRow.Height = new GridLength(0);
        }
        if (singleReviewMode)
        {
            // These arguments are nullable in the shared signature because batch mode passes null.
            // They are only enforced here for single-review mode.
            ArgumentException.ThrowIfNullOrWhiteSpace(initialReceiptPath);
            ArgumentNullException.ThrowIfNull(initialAnalysis);
            ArgumentNullException.ThrowIfNull(seedEntry);
            InitializeSingleReview(initialReceiptPath, initialAnalysis, seedEntry);
        }
        else
        {
            LoadEditor(null);
            UpdateBatchText();
        }
        // Closing cancels and releases the analysis runtime and deletes any PNG files written by
        // clipboard paste.
        Closed += (_, _) =>
        {
            DisposeAnalysisRuntime();
            CleanupTemporaryClipboardFiles();
        };
    }

    /// <summary>
    /// Returns null when the grid is not available or when the selected row is not a ReceiptItem.
    /// </summary>
    private ReceiptItem? Selected => QueueGrid?.SelectedItem as ReceiptItem;

    /// <summary>
    /// Batch mode only. The window is sized to 97% of the owner's size, or of the work area when
    /// there is no owner, never below MinWidth/MinHeight, and then centered over the owner.
    /// Example: owner 1000 wide, MinWidth 600: width = min(1000, max(600, 970)) = 970, Left =
    /// owner.Left + 15. Owner 500 wide: maxWidth = 600, width = 600, and the offset is clamped to
    /// 0.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_singleReviewMode)
        {
            return;
        }
        var owner = Owner;
        var availableWidth = owner is not null && owner.ActualWidth > 0
            ? owner.ActualWidth
            : SystemParameters.WorkArea.Width;
        var availableHeight = owner is not null && owner.ActualHeight > 0
            ? owner.ActualHeight
            : SystemParameters.WorkArea.Height;
        var maxWidth = Math.Max(MinWidth, availableWidth);
        var maxHeight = Math.Max(MinHeight, availableHeight);
        const double marginRatio = 0.97;
        var width = Math.Min(maxWidth, Math.Max(MinWidth, maxWidth * marginRatio));
        var height = Math.Min(maxHeight, Math.Max(MinHeight, maxHeight * marginRatio));
        Width = width;
        Height = height;
        // Manual placement is used only when the owner has a real size. Otherwise the XAML startup
        // location applies.
        if (owner is not null && owner.ActualWidth > 0 && owner.ActualHeight > 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = owner.Left + Math.Max(0, (owner.ActualWidth - width) / 2);
            Top = owner.Top + Math.Max(0, (owner.ActualHeight - height) / 2);
        }
    }

    /// <summary>
    /// Builds the single review item from a copy of the seed entry, so edits never touch the
    /// caller's object. HasDate starts false and then follows the analysis date. The item is marked
    /// analyzed, selected and loaded into the editor and the preview.
    /// </summary>
    private void InitializeSingleReview(
        string path,
        ReceiptAnalysisResult analysis,
        FinancialEntry seedEntry)
    {
        _services.Attachments.ValidateFile(path);
        var sha256 = _services.Attachments.ComputeSha256(path);
        var item = new ReceiptItem
        {
            Path = path,
            Sha256 = sha256,
            Entry = CloneEntry(seedEntry),
            HasDate = false,
            ExistingDuplicate = _services.Attachments.FindDuplicateBySha256(sha256),
            VatRate = _services.Financial.DefaultVatRateForNewEntries()
        };
        // The window's entry type overrides whatever type the seed entry carried.
        item.Entry.EntryType = _entryType;
        _items.Add(item);
        ApplyAnalysis(item, analysis);
        item.AnalysisCompleted = true;
        // The selection, _current and the editor are also set explicitly here, so the item is
        // shown even if the selection handler returns early because of its guards.
        QueueGrid.SelectedItem = item;
        _current = item;
        LoadEditor(item);
        // The preview load is started without awaiting it, so the constructor continues while the
        // file loads.
        Preview.LoadAsync(path);
        UpdateBatchText();
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var files = WindowHelpers.ChooseOpenFiles(
            this,
            UiText.T("FinancialAttachmentFileFilter"),
            title: UiText.T("FinancialBatchAddFiles"));
        if (files.Count > 0)
        {
            AddFiles(files);
        }
    }

    /// <summary>
    /// Adds each new path to the queue with its hash and with duplicate information against saved
    /// attachments and against the current batch. Blank paths and paths already queued (compared
    /// case-insensitively) are skipped, including repeats within the same call. A file that fails
    /// validation or hashing is reported and the remaining files are still processed.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        if (_busy || _singleReviewMode)
        {
            return;
        }
        var existing = new HashSet<string>(_items.Select(x => x.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var raw in paths)
        {
            // A null entry from the source becomes an empty string, and surrounding whitespace is
            // trimmed before the duplicate check.
            var path = raw?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path) || existing.Contains(path))
            {
                continue;
            }
            try
            {
                _services.Attachments.ValidateFile(path);
                var hash = _services.Attachments.ComputeSha256(path);
                // Same content under a different path counts as a batch duplicate. Every earlier
                // row with that hash is flagged too, so both sides of the pair show the warning.
                var duplicates = _items.Where(x => string.Equals(x.Sha256, hash, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var prior in duplicates)
                {
                    prior.DuplicateInBatch = true;
                }
                var item = new ReceiptItem
                {
                    Path = path,
                    Sha256 = hash,
                    Entry = CreateEntryForYear(),
                    HasDate = false,
                    ExistingDuplicate = _services.Attachments.FindDuplicateBySha256(hash),
                    DuplicateInBatch = duplicates.Count > 0,
                    VatRate = _services.Financial.DefaultVatRateForNewEntries()
                };
                _items.Add(item);
                // Recording the path makes a second occurrence of it in the same input list be
                // skipped.
                existing.Add(path);
            }
            catch (Exception ex)
            {
                WindowHelpers.Error(this, ex, UiText.T("FinancialBatchAddFiles"));
            }
        }
        // ReceiptItem raises no change notifications, so the grid is refreshed to re-read the
        // flags and texts of earlier rows.
        QueueGrid.Items.Refresh();
        // The first row is selected only when nothing is selected yet, which loads it into the
        // editor through the selection handler.
        if (QueueGrid.SelectedItem is null && _items.Count > 0)
        {
            QueueGrid.SelectedIndex = 0;
        }
        UpdateBatchText();
    }

    /// <summary>
    /// Creates a new entry dated today, or the same month and day in the target year, clamped to
    /// that month's length. Example: today 29 Feb 2024 and _year 2023 gives DaysInMonth(2023, 2) =
    /// 28, so 28 Feb 2023.
    /// </summary>
    private FinancialEntry CreateEntryForYear()
    {
        var entry = _services.Financial.CreateNew(_entryType);
        var today = DateOnly.FromDateTime(DateTime.Today);
        entry.EntryDate = _year == today.Year
            ? today
            : new DateOnly(_year, today.Month, Math.Min(today.Day, DateTime.DaysInMonth(_year, today.Month)));
        return entry;
    }

    /// <summary>
    /// Saves the editor into the previously shown item without validation, so half-typed values are
    /// not lost and no warning pops up, then loads the newly selected item and its preview. The
    /// guard stays set until the preview has loaded.
    /// </summary>
    private async void QueueGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingSelection || _loadingEditor)
        {
            return;
        }
        try
        {
            _changingSelection = true;
            if (_current is not null)
            {
                CaptureEditor(_current, validate: false);
            }
            _current = Selected;
            LoadEditor(_current);
            await Preview.LoadAsync(_current?.Path);
        }
        finally
        {
            _changingSelection = false;
        }
    }

    /// <summary>
    /// Fills every editor control from the item, or resets them when the item is null, while
    /// _loadingEditor is set so the change handlers ignore the updates. It also refreshes the
    /// warning summary, inline validation, VAT controls and buttons.
    /// </summary>
    private void LoadEditor(ReceiptItem? item)
    {
        _loadingEditor = true;
        try
        {
            _current = item;
            SetEditorEnabledState();
            if (item is null)
            {
                DetailHeadlineText.Text = UiText.T("FinancialBatchNoSelection");
                DatePicker.SelectedDate = null;
                CounterpartyBox.Text = AmountBox.Text = NotesBox.Text = DescriptionBox.Text = string.Empty;
                CurrencyText.Text = "CHF";
                DuplicateText.Text = string.Empty;
                SetWarningSummary(null);
                ClearEditorValidation();
                Preview.ClearEvidence();
                UpdateVatControls();
                UpdateActions();
                return;
            }
            Preview.ClearEvidence();
            DetailHeadlineText.Text = item.FileName;
            // The picker stays empty when the item has no confirmed date, even though
            // Entry.EntryDate always holds some value.
            DatePicker.SelectedDate = item.HasDate ? item.Entry.EntryDate.ToDateTime(TimeOnly.MinValue) : null;
            CounterpartyBox.Text = item.Entry.Counterparty;
            DescriptionBox.Text = item.Entry.Description;
            CategoryBox.SelectedValue = item.Entry.Category;
            AmountBox.Text = item.Entry.Amount.ToString("0.00", UiText.Culture);
            CurrencyText.Text = item.Entry.Currency;
            PaymentMethodBox.SelectedValue = item.Entry.PaymentMethod;
            // A payment method that is not among the offered values leaves no selection, so the
            // box falls back to Bank.
            if (PaymentMethodBox.SelectedIndex < 0)
            {
                PaymentMethodBox.SelectedValue = FinancialPaymentMethod.Bank;
            }
            NotesBox.Text = item.Entry.Notes ?? string.Empty;
            VatIncludedCheck.IsChecked = item.VatIncluded;
            VatRateBox.Text = item.VatRate.ToString("0.##", UiText.Culture);
            VatAmountBox.Text = item.VatAmount.ToString("0.00", UiText.Culture);
            DuplicateText.Text = string.Empty;
            SetWarningSummary(item);
            RefreshEditorValidation(item);
            // An analysis error takes priority. Without an error and without a completed analysis,
            // the previous status text is kept.
            AnalysisText.Text = item.AnalysisError ?? (item.AnalysisCompleted
                ? UiText.T("FinancialBatchLocalAnalysisComplete")
                : AnalysisText.Text);
            UpdateVatControls();
            UpdateActions();
        }
        finally
        {
            _loadingEditor = false;
        }
    }

    /// <summary>
    /// Collects the human-readable problems of an item, one per line in a fixed order. It returns
    /// an empty string when there are none. The wrong-year warning is only added when a date is
    /// present.
    /// </summary>
    private string BuildWarnings(ReceiptItem item)
    {
        var warnings = new List<string>();
        if (!item.HasDate)
        {
            warnings.Add(UiText.T("FinancialBatchDateMissing"));
        }
        if (item.Entry.EntryDate.Year != _year && item.HasDate)
        {
            warnings.Add(AppText.Format("FinancialBatchWrongYear", item.Entry.EntryDate.Year, _year));
        }
        if (item.VatNeedsReview)
        {
            warnings.Add(UiText.T("FinancialBatchVatNeedsReview"));
        }
        if (item.ExistingDuplicate is not null)
        {
            // The existing duplicate is described by the saved entry's date, amount, currency and
            // id.
            warnings.Add(AppText.Format(
                "FinancialBatchExistingDuplicate",
                item.ExistingDuplicate.EntryDate,
                item.ExistingDuplicate.Amount,
                item.ExistingDuplicate.Currency,
                $"#{item.ExistingDuplicate.FinancialEntryId}"));
        }
        if (item.DuplicateInBatch)
        {
            warnings.Add(UiText.T("FinancialBatchDuplicateInBatch"));
        }
        if (item.AnalysisError is not null)
        {
            warnings.Add(AppText.Format("FinancialBatchAnalysisFailedManual", item.AnalysisError));
        }
        return string.Join(Environment.NewLine, warnings);
    }

    /// <summary>
    /// Any text edit clears the visa and re-runs validation against the control contents. The
    /// item's own values are only updated later, by CaptureEditor.
    /// </summary>
    private void Editor_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loadingEditor || _current is null)
        {
            return;
        }
        InvalidateVisa(_current);
        RefreshEditorValidation(_current);
        SetWarningSummary(_current);
    }

    /// <summary>
    /// Editing the VAT rate or amount counts as the user's review, so the VAT review flag, which
    /// blocks the visa, is cleared here.
    /// </summary>
    private void VatEditor_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loadingEditor || _current is null)
        {
            return;
        }
        _current.VatNeedsReview = false;
        InvalidateVisa(_current);
        RefreshEditorValidation(_current);
        SetWarningSummary(_current);
    }

    private void EditorSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingEditor || _current is null)
        {
            return;
        }
        InvalidateVisa(_current);
        RefreshEditorValidation(_current);
        SetWarningSummary(_current);
    }

    /// <summary>
    /// HasDate is updated immediately, because the row text, the state and the warnings all depend
    /// on it before the next capture.
    /// </summary>
    private void EditorDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingEditor || _current is null)
        {
            return;
        }
        _current.HasDate = DatePicker.SelectedDate.HasValue;
        InvalidateVisa(_current);
        QueueGrid.Items.Refresh();
        RefreshEditorValidation(_current);
        SetWarningSummary(_current);
    }

    /// <summary>
    /// Both paths refresh the grid and the buttons. The only difference is whether a stored
    /// fingerprint has to be cleared.
    /// </summary>
    private void InvalidateVisa(ReceiptItem item)
    {
        if (item.VisaFingerprint is null)
        {
            QueueGrid.Items.Refresh();
            UpdateActions();
            return;
        }
        item.VisaFingerprint = null;
        QueueGrid.Items.Refresh();
        UpdateActions();
    }

    /// <summary>
    /// Returns without effect when the warning element is not available.
    /// </summary>
    private void SetWarningSummary(ReceiptItem? item)
    {
        if (TopWarningText is null)
        {
            return;
        }
        var warnings = item is null ? string.Empty : BuildWarnings(item);
        TopWarningText.Text = warnings;
        TopWarningText.Visibility = string.IsNullOrWhiteSpace(warnings)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void ClearEditorValidation()
    {
        SetInlineValidation(DatePicker, DateValidationText, null);
        SetInlineValidation(CounterpartyBox, CounterpartyValidationText, null);
        SetInlineValidation(DescriptionBox, DescriptionValidationText, null);
        SetInlineValidation(AmountBox, AmountValidationText, null);
        SetInlineValidation(VatRateBox, VatValidationText, null);
        VatAmountBox.ClearValue(BorderBrushProperty);
    }

    /// <summary>
    /// Validates the control contents rather than the item's stored values, so uncommitted edits
    /// are checked. The item is only used to decide between validating and clearing.
    /// </summary>
    private void RefreshEditorValidation(ReceiptItem? item)
    {
        if (item is null)
        {
            ClearEditorValidation();
            return;
        }
        // The date error is either "missing" or "wrong year". Example: a picked date in 2023 while
        // the window's year is 2024 shows the wrong-year message.
        var dateError = !DatePicker.SelectedDate.HasValue
            ? UiText.T("FinancialBatchDateMissingInline")
            : DatePicker.SelectedDate.Value.Year != _year
                ? AppText.Format("FinancialBatchWrongYear", DatePicker.SelectedDate.Value.Year, _year)
                : null;
        var counterpartyError = string.IsNullOrWhiteSpace(CounterpartyBox.Text)
            ? UiText.T("ErrorFinancialCounterpartyRequired")
            : null;
        var descriptionError = string.IsNullOrWhiteSpace(DescriptionBox.Text)
            ? UiText.T("ErrorFinancialDescriptionRequired")
            : null;
        // A blank amount and a zero or negative amount give the same "must be positive" message.
        // Only text that cannot be parsed gets the invalid-number message.
        string? amountError = null;
        if (string.IsNullOrWhiteSpace(AmountBox.Text))
        {
            amountError = UiText.T("ErrorFinancialAmountPositive");
        }
        else if (!TryDecimal(AmountBox.Text, out var amount))
        {
            amountError = UiText.T("ReceiptAnalysisInvalidNumbers");
        }
        else if (amount <= 0)
        {
            amountError = UiText.T("ErrorFinancialAmountPositive");
        }
        string? vatError = null;
        // VAT numbers are checked only while VAT is included. Blank rate or amount fields count as
        // valid, since CaptureEditor stores them as 0.
        if (VatIncludedCheck.IsChecked == true)
        {
            var rateOk = string.IsNullOrWhiteSpace(VatRateBox.Text)
                || TryDecimal(VatRateBox.Text.Trim(), out _);
            var amountOk = string.IsNullOrWhiteSpace(VatAmountBox.Text)
                || TryDecimal(VatAmountBox.Text.Trim(), out _);
            if (!rateOk || !amountOk)
            {
                vatError = UiText.T("ReceiptAnalysisInvalidNumbers");
            }
        }
        SetInlineValidation(DatePicker, DateValidationText, dateError);
        SetInlineValidation(CounterpartyBox, CounterpartyValidationText, counterpartyError);
        SetInlineValidation(DescriptionBox, DescriptionValidationText, descriptionError);
        SetInlineValidation(AmountBox, AmountValidationText, amountError);
        SetInlineValidation(VatRateBox, VatValidationText, vatError);
        // The VAT amount box has no message of its own. It shares the rate box's error and only
        // gets the border highlight.
        if (string.IsNullOrWhiteSpace(vatError))
        {
            VatAmountBox.ClearValue(BorderBrushProperty);
        }
        else
        {
            VatAmountBox.BorderBrush = ValidationBrush();
        }
    }

    /// <summary>
    /// Shows or hides the message and sets or clears the control's border highlight. A null or
    /// whitespace message clears it.
    /// </summary>
    private void SetInlineValidation(Control control, TextBlock textBlock, string? message)
    {
        textBlock.Text = message ?? string.Empty;
        textBlock.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (string.IsNullOrWhiteSpace(message))
        {
            control.ClearValue(BorderBrushProperty);
            return;
        }
        control.BorderBrush = ValidationBrush();
    }

    /// <summary>
    /// Prefers the themed brush resource and falls back to dark orange when the resource is not
    /// found.
    /// </summary>
    private Brush ValidationBrush()
        => (Brush)(TryFindResource("WarningBrush") ?? Brushes.DarkOrange);

    /// <summary>
    /// Copies the editor controls into the item and its entry, then rebuilds the VAT rows. With
    /// validate false, unparsable numbers keep their previous values silently. With validate true
    /// they throw, as do the blocking checks, and the error is shown as a warning with false
    /// returned. Fields written before the failing one stay written.
    /// </summary>
    private bool CaptureEditor(ReceiptItem item, bool validate)
    {
        try
        {
            // An empty picker keeps the previous entry date. The missing date is tracked by
            // HasDate instead.
            item.Entry.EntryDate = DatePicker.SelectedDate.HasValue
                ? DateOnly.FromDateTime(DatePicker.SelectedDate.Value)
                : item.Entry.EntryDate;
            item.HasDate = DatePicker.SelectedDate.HasValue;
            item.Entry.Counterparty = CounterpartyBox.Text.Trim();
            item.Entry.Description = DescriptionBox.Text.Trim();
            // Expenses use the selected category, or OtherExpense when nothing is selected. Income
            // is always OtherIncome.
            item.Entry.Category = _entryType == FinancialEntryType.Expense && CategoryBox.SelectedValue is FinancialCategory c
                ? c
                : _entryType == FinancialEntryType.Expense ? FinancialCategory.OtherExpense : FinancialCategory.OtherIncome;
            item.Entry.PaymentMethod = PaymentMethodBox.SelectedValue is FinancialPaymentMethod p
                ? p
                : FinancialPaymentMethod.Bank;
            if (string.IsNullOrWhiteSpace(AmountBox.Text))
            {
                item.Entry.Amount = 0;
            }
            else if (TryDecimal(AmountBox.Text, out var amount))
            {
                item.Entry.Amount = amount;
            }
            else if (validate)
            {
                throw new InvalidOperationException(UiText.T("ReceiptAnalysisInvalidNumbers"));
            }
            item.Entry.Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
            item.VatIncluded = VatIncludedCheck.IsChecked == true;
            if (string.IsNullOrWhiteSpace(VatRateBox.Text))
            {
                item.VatRate = 0;
            }
            else if (TryDecimal(VatRateBox.Text, out var rate))
            {
                item.VatRate = rate;
            }
            else if (validate)
            {
                throw new InvalidOperationException(UiText.T("ReceiptAnalysisInvalidNumbers"));
            }
            if (string.IsNullOrWhiteSpace(VatAmountBox.Text))
            {
                item.VatAmount = 0;
            }
            else if (TryDecimal(VatAmountBox.Text, out var vat))
            {
                item.VatAmount = vat;
            }
            else if (validate)
            {
                throw new InvalidOperationException(UiText.T("ReceiptAnalysisInvalidNumbers"));
            }
            // VAT rows are rebuilt after the amount and VAT fields are captured, because they are
            // derived from them.
            BuildVat(item);
            if (validate)
            {
                ValidateBlocking(item);
            }
            QueueGrid.Items.Refresh();
            DuplicateText.Text = string.Empty;
            SetWarningSummary(item);
            RefreshEditorValidation(item);
            return true;
        }
        catch (Exception ex)
        {
            RefreshEditorValidation(item);
            SetWarningSummary(item);
            if (validate)
            {
                WindowHelpers.Warning(this, ex.Message, UiText.T("FinancialBatchCannotVisa"));
            }
            return false;
        }
    }

    /// <summary>
    /// Derives the VAT rows stored on the entry. When VAT is off or not applicable, all rows are
    /// cleared. With at most one row, the single row is rebuilt from the gross amount and the VAT
    /// amount clamped to 0..Amount and rounded half away from zero. Example: Amount 42.50 and
    /// VatAmount 3.18 give net 39.32. A VatAmount of 50 is clamped to 42.50, giving net 0. Several
    /// rows from the breakdown dialog are kept unchanged.
    /// </summary>
    private void BuildVat(ReceiptItem item)
    {
        if (!item.VatIncluded || !_services.Financial.VatFieldsShouldBeShown(item.Entry))
        {
            item.VatBreakdown.Clear();
            item.Entry.VatBreakdown.Clear();
            return;
        }
        if (item.VatBreakdown.Count <= 1)
        {
            var vat = Math.Round(Math.Max(0, Math.Min(item.Entry.Amount, item.VatAmount)), 2, MidpointRounding.AwayFromZero);
            // A non-positive amount yields no rows at all rather than a zero row.
            item.VatBreakdown = item.Entry.Amount > 0
                ? [new FinancialEntryVat { VatRate = item.VatRate, GrossAmount = item.Entry.Amount, VatAmount = vat, NetAmount = Math.Round(item.Entry.Amount - vat, 2, MidpointRounding.AwayFromZero) }]
                : [];
        }
        // The entry gets copies of the rows, so later changes to the item's list do not alter the
        // entry, and the reverse.
        item.Entry.VatBreakdown = [.. item.VatBreakdown.Select(CloneVat)];
    }

    /// <summary>
    /// Checks that block approval, in this order: date present, date in the window's year, VAT
    /// reviewed, then the service's save validation on a copy of the entry. The first failure
    /// throws and is reported by CaptureEditor.
    /// </summary>
    private void ValidateBlocking(ReceiptItem item)
    {
        if (!item.HasDate)
        {
            throw new InvalidOperationException(UiText.T("FinancialBatchDateMissing"));
        }
        if (item.Entry.EntryDate.Year != _year)
        {
            throw new InvalidOperationException(AppText.Format("FinancialBatchWrongYear", item.Entry.EntryDate.Year, _year));
        }
        if (item.VatNeedsReview)
        {
            throw new InvalidOperationException(UiText.T("FinancialBatchVatNeedsReview"));
        }
        _services.Financial.ValidateForSave(CloneEntry(item.Entry));
    }

    /// <summary>
    /// Toggling the VAT checkbox counts as reviewing VAT and clears the visa. When VAT is switched
    /// on for a single-rate item with parsable amount and rate, the VAT amount is prefilled from
    /// the gross amount.
    /// </summary>
    private void VatIncluded_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingEditor)
        {
            return;
        }
        if (_current is not null)
        {
            _current.VatNeedsReview = false;
            InvalidateVisa(_current);
        }
        UpdateVatControls();
        if (_current is not null
            && VatIncludedCheck.IsChecked == true
            && _current.VatBreakdown.Count <= 1
            && TryDecimal(AmountBox.Text, out var amount)
            && TryDecimal(VatRateBox.Text, out var rate))
        {
            // Negative inputs are treated as 0 before the calculation.
            var preview = _services.Financial.CalculateVatFromGross(Math.Max(0, amount), Math.Max(0, rate));
            // The prefill is written under the loading guard, so VatEditor_Changed does not run
            // again for this programmatic change.
            _loadingEditor = true;
            VatAmountBox.Text = preview.VatAmount.ToString("0.00", UiText.Culture);
            _loadingEditor = false;
        }
        if (_current is not null)
        {
            RefreshEditorValidation(_current);
            SetWarningSummary(_current);
        }
    }

    /// <summary>
    /// Shows the VAT panel when the service says VAT applies. Without a current item, a fresh entry
    /// of the window's type decides this. The rate and amount boxes are disabled while several
    /// breakdown rows exist, because those rows are edited only through the breakdown dialog.
    /// </summary>
    private void UpdateVatControls()
    {
        if (VatPanel is null)
        {
            return;
        }
        var entry = _current?.Entry ?? _services.Financial.CreateNew(_entryType);
        var show = _services.Financial.VatFieldsShouldBeShown(entry);
        VatPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        var enabled = _current is not null && show && VatIncludedCheck.IsChecked == true && !_busy;
        VatIncludedCheck.IsEnabled = _current is not null && show && !_busy;
        VatRateBox.IsEnabled = enabled && (_current?.VatBreakdown.Count ?? 0) <= 1;
        VatAmountBox.IsEnabled = enabled && (_current?.VatBreakdown.Count ?? 0) <= 1;
        VatBreakdownButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Opens the multi-rate dialog for the current item after a non-validating capture and requires
    /// a positive amount. On OK the rows are copied back, VAT counts as included if any row exists,
    /// the first row's rate becomes the shown rate, and the VAT amounts are summed. Example: rows
    /// 8.1%/3.00 and 2.6%/0.50 give rate 8.1 and amount 3.50.
    /// </summary>
    private void VatBreakdown_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null || !CaptureEditor(_current, validate: false))
        {
            return;
        }
        if (_current.Entry.Amount <= 0)
        {
            WindowHelpers.Info(this, UiText.T("ErrorFinancialAmountPositive"), "QR Faktura");
            return;
        }
        var window = new FinancialVatBreakdownWindow(_services, _current.Entry.Amount, _current.VatBreakdown)
        {
            Owner = this
        };
        if (window.ShowDialog() != true)
        {
            return;
        }
        _current.VatBreakdown = [.. window.Breakdown.Select(CloneVat)];
        _current.VatIncluded = _current.VatBreakdown.Count > 0;
        _current.VatNeedsReview = false;
        _current.VatRate = _current.VatBreakdown.FirstOrDefault()?.VatRate ?? 0;
        _current.VatAmount = _current.VatBreakdown.Sum(x => x.VatAmount);
        InvalidateVisa(_current);
        LoadEditor(_current);
    }

    /// <summary>
    /// Removes the selected row in batch mode and recomputes the batch duplicate flags. It then
    /// selects the row now at the same position, or the last row, or clears the editor and preview
    /// when the queue is empty.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var item = Selected;
        if (_singleReviewMode || item is null)
        {
            return;
        }
        var index = _items.IndexOf(item);
        _items.Remove(item);
        RefreshBatchDuplicateFlags();
        // _current is cleared before the new selection, so the selection handler does not capture
        // the editor into the removed item.
        _current = null;
        if (_items.Count > 0)
        {
            // Example: removing index 3 of 4 rows leaves 3 rows, so index min(3, 2) = 2 is
            // selected.
            QueueGrid.SelectedIndex = Math.Min(index, _items.Count - 1);
        }
        else
        {
            LoadEditor(null);
            Preview.LoadAsync(null);
        }
        UpdateBatchText();
    }

    private async void AnalyzeSelected_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } item)
        {
            await AnalyzeItemsAsync([item]);
        }
    }

    private async void AnalyzeAll_Click(object sender, RoutedEventArgs e)
    {
        await AnalyzeItemsAsync(_items.Where(x => !x.AnalysisCompleted).ToList());
    }

    /// <summary>
    /// Runs analysis over the given items one at a time. Busy or empty calls return at once, the UI
    /// test stub replaces the real analysis, and the assistant readiness guard can cancel the run.
    /// A per-item failure is logged and stored on the item and the run continues. Cancellation ends
    /// the whole run, and other errors, such as runtime acquisition failing, are shown in a dialog.
    /// The busy state and the token are always released.
    /// </summary>
    private async Task AnalyzeItemsAsync(IReadOnlyList<ReceiptItem> items)
    {
        if (_busy || items.Count == 0)
        {
            return;
        }
        if (UiTestRuntime.UseAssistantStub)
        {
            await AnalyzeItemsWithUiTestStubAsync(items);
            return;
        }
        if (!await AssistantFeatureGuard.EnsureReadyAsync(this, UiText.T("ReceiptAnalysisTitle")))
        {
            return;
        }
        SetBusy(true);
        _analysisCts = new CancellationTokenSource();
        try
        {
            // The runtime lease is requested only when none is held, so later runs reuse it.
            _analysisRuntime ??= await AssistantRuntimeService.Instance.AcquireReceiptAnalysisRuntimeAsync(
                AppContext.BaseDirectory,
                UiText.CurrentLanguage,
                _analysisCts.Token);
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                AnalysisText.Text = AppText.Format("FinancialBatchAnalyzingItem", index + 1, items.Count, item.FileName);
                // Overall progress maps each item to an equal share. Example: 3 items, second item
                // at 50%: ((1 + 0.5) / 3) * 100 = 50.
                var itemProgress = new Progress<ReceiptAnalysisProgress>(p =>
                    AnalysisProgress.Value = ((index + p.Percentage / 100.0) / items.Count) * 100.0);
                try
                {
                    var result = await _analysis.AnalyzeAsync(
                        item.Path,
                        _entryType,
                        UiText.CurrentLanguage,
                        _analysisRuntime,
                        itemProgress,
                        _analysisCts.Token);
                    ApplyAnalysis(item, result);
                    item.AnalysisCompleted = true;
                    item.AnalysisError = null;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AppLog.Error(
                        "Batch receipt analysis failed in WPF review window. "
                        + $"File='{item.FileName}'; EntryType={_entryType}; Year={_year}; "
                        + $"ItemIndex={index + 1}/{items.Count}; FullPath='{item.Path}'",
                        ex);
                    item.AnalysisError = ex.Message;
                }
                // Rows are refreshed for every item. The editor is reloaded only when the analyzed
                // item is the one being shown, which replaces its editor contents with the merged
                // values.
                QueueGrid.Items.Refresh();
                if (ReferenceEquals(item, _current))
                {
                    LoadEditor(item);
                }
            }
            AnalysisText.Text = UiText.T("FinancialBatchAnalysisCompleteReview");
            AnalysisProgress.Value = 100;
        }
        catch (OperationCanceledException)
        {
            AnalysisText.Text = UiText.T("FinancialBatchAnalysisCancelled");
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("ReceiptAnalysisTitle"));
        }
        finally
        {
            _analysisCts?.Dispose();
            _analysisCts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Replaces the real analysis when the UI test runtime asks for a stub. Every item receives the
    /// same fixed result dated 15 January of the window's year, and progress advances by whole
    /// items.
    /// </summary>
    private async Task AnalyzeItemsWithUiTestStubAsync(IReadOnlyList<ReceiptItem> items)
    {
        SetBusy(true);
        try
        {
            for (var index = 0; index < items.Count; index++)
            {
                // Yielding lets the UI process pending work between items, as the real
                // asynchronous analysis would.
                await Task.Yield();
                var item = items[index];
                AnalysisText.Text = AppText.Format(
                    "FinancialBatchAnalyzingItem",
                    index + 1,
                    items.Count,
                    item.FileName);
                var result = new ReceiptAnalysisResult(
                    new DateOnly(_year, 1, 15),
                    "UI Test Lieferant AG",
                    "Automatisch erkannter Testbeleg",
                    FinancialCategory.OfficeAndEquipment,
                    42.50m,
                    8.1m,
                    3.18m,
                    null);
                ApplyAnalysis(item, result);
                item.AnalysisCompleted = true;
                item.AnalysisError = null;
                AnalysisProgress.Value = ((index + 1.0) / items.Count) * 100.0;
                QueueGrid.Items.Refresh();
                if (ReferenceEquals(item, _current))
                {
                    LoadEditor(item);
                }
            }
            AnalysisText.Text = UiText.T("FinancialBatchAnalysisCompleteReview");
            AnalysisProgress.Value = 100;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Merges an analysis result into the item. Only present values overwrite the entry, except
    /// HasDate, which always follows the result. Income always gets the OtherIncome category. A VAT
    /// rate builds one VAT row. A VAT amount without a rate sets VatNeedsReview, which blocks
    /// approval until the user touches the VAT fields. Any earlier visa is cleared.
    /// </summary>
    private void ApplyAnalysis(ReceiptItem item, ReceiptAnalysisResult result)
    {
        item.HasDate = result.Date.HasValue;
        if (result.Date.HasValue)
        {
            item.Entry.EntryDate = result.Date.Value;
        }
        if (!string.IsNullOrWhiteSpace(result.Counterparty))
        {
            item.Entry.Counterparty = result.Counterparty.Trim();
        }
        if (!string.IsNullOrWhiteSpace(result.Description))
        {
            item.Entry.Description = result.Description.Trim();
        }
        if (_entryType == FinancialEntryType.Expense && result.Category is { } category)
        {
            item.Entry.Category = category;
        }
        if (_entryType == FinancialEntryType.OtherIncome)
        {
            item.Entry.Category = FinancialCategory.OtherIncome;
        }
        // Missing, zero or negative amounts leave the previous amount unchanged.
        if (result.Amount is > 0)
        {
            item.Entry.Amount = result.Amount.Value;
        }
        // A null evidence list becomes empty, so the lookups on focus and in the large preview
        // never see null.
        item.Evidence = result.Evidence ?? Array.Empty<ReceiptAnalysisEvidence>();
        item.VatNeedsReview = false;
        if (result.VatRate is > 0 || result.VatAmount is > 0)
        {
            item.VatIncluded = true;
            if (result.VatRate is > 0)
            {
                item.VatRate = result.VatRate.Value;
                var preview = _services.Financial.CalculateVatFromGross(item.Entry.Amount, item.VatRate);
                // A VAT amount read from the receipt takes precedence over the amount calculated
                // from the rate, and negatives are clamped to 0.
                item.VatAmount = Math.Max(0, result.VatAmount ?? preview.VatAmount);
                item.VatBreakdown = item.Entry.Amount > 0
                ? [
                    new FinancialEntryVat
                    {
                        VatRate = item.VatRate, GrossAmount = item.Entry.Amount,
                        VatAmount = Math.Min(item.Entry.Amount, item.VatAmount),
                        NetAmount = Math.Round(item.Entry.Amount - Math.Min(item.Entry.Amount, item.VatAmount), 2, MidpointRounding.AwayFromZero)
                    }
                ]
                : [];
            }
            else
            {
                // Without a rate, the amount alone cannot be turned into a row, so the item is
                // flagged for review instead.
                item.VatRate = 0;
                item.VatAmount = Math.Max(0, result.VatAmount ?? 0);
                item.VatBreakdown.Clear();
                item.VatNeedsReview = true;
            }
        }
        else
        {
            item.VatIncluded = false;
            item.VatAmount = 0;
            item.VatBreakdown.Clear();
        }
        item.VisaFingerprint = null;
    }

    /// <summary>
    /// Editing is possible only with an item loaded and no analysis running. The VAT controls are
    /// handled separately in UpdateVatControls.
    /// </summary>
    private void SetEditorEnabledState()
    {
        var enabled = _current is not null && !_busy;
        DatePicker.IsEnabled = enabled;
        CounterpartyBox.IsEnabled = enabled;
        DescriptionBox.IsEnabled = enabled;
        AmountBox.IsEnabled = enabled;
        NotesBox.IsEnabled = enabled;
        CategoryBox.IsEnabled = enabled;
        PaymentMethodBox.IsEnabled = enabled;
    }

    /// <summary>
    /// Switches the whole window between idle and busy, including the editor, the VAT controls and
    /// the action buttons.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        QueueGrid.IsEnabled = !busy;
        AddFilesButton.IsEnabled = !busy;
        RemoveButton.IsEnabled = !busy;
        AnalyzeButton.IsEnabled = !busy;
        AnalyzeAllButton.IsEnabled = !busy;
        SetEditorEnabledState();
        UpdateVatControls();
        UpdateActions();
    }

    /// <summary>
    /// In single-review mode the button toggles approval. In batch mode approving saves the receipt
    /// immediately.
    /// </summary>
    private void Visa_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null || _busy)
        {
            return;
        }
        if (_singleReviewMode)
        {
            ToggleSingleReviewVisa();
            return;
        }
        SaveCurrentReceipt();
    }

    /// <summary>
    /// A second press withdraws an existing visa. Otherwise the editor is captured with validation,
    /// the file hash is re-checked and duplicates are confirmed, and only then is the fingerprint
    /// of the current values stored as the visa.
    /// </summary>
    private void ToggleSingleReviewVisa()
    {
        if (_current is null)
        {
            return;
        }
        if (_current.VisaFingerprint is not null)
        {
            _current.VisaFingerprint = null;
            VisaButton.Content = UiText.T("FinancialBatchVisa");
            UpdateActions();
            QueueGrid.Items.Refresh();
            return;
        }
        if (!CaptureEditor(_current, validate: true))
        {
            return;
        }
        if (!VerifySource(_current))
        {
            return;
        }
        if (!ConfirmDuplicateIfNeeded(_current))
        {
            return;
        }
        _current.VisaFingerprint = BuildFingerprint(_current);
        VisaButton.Content = UiText.T("FinancialBatchUnvisa");
        QueueGrid.Items.Refresh();
        UpdateActions();
    }

    /// <summary>
    /// Hands the reviewed entry back only when a visa exists. The editor is captured and validated
    /// again and the source file is re-hashed. If the current values no longer match the stored
    /// fingerprint, the visa is dropped with a warning. Otherwise a copy of the entry becomes
    /// ReviewedEntry, and setting DialogResult closes the modal window.
    /// </summary>
    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        if (!_singleReviewMode || _current is not { VisaFingerprint: not null })
        {
            return;
        }
        if (!CaptureEditor(_current, validate: true)
            || !VerifySource(_current))
        {
            return;
        }
        if (!string.Equals(
                _current.VisaFingerprint,
                BuildFingerprint(_current),
                StringComparison.Ordinal))
        {
            _current.VisaFingerprint = null;
            VisaButton.Content = UiText.T("FinancialBatchVisa");
            WindowHelpers.Warning(this, UiText.T("FinancialBatchSourceChanged"), "QR Faktura");
            UpdateActions();
            return;
        }
        ReviewedEntry = CloneEntry(_current.Entry);
        DialogResult = true;
    }

    /// <summary>
    /// Batch approval: capture with validation, source check, duplicate confirmation, then save
    /// this one receipt together with its file and the hash it must still have. On success the row
    /// leaves the queue and the duplicate information of the remaining rows is refreshed. The row
    /// at the same position, or the last row, is selected next.
    /// </summary>
    private void SaveCurrentReceipt()
    {
        if (_current is null || !CaptureEditor(_current, validate: true))
        {
            return;
        }
        var item = _current;
        if (!VerifySource(item) || !ConfirmDuplicateIfNeeded(item))
        {
            return;
        }
        // The position is taken before removal, so the next row slides into the same index.
        var index = _items.IndexOf(item);
        try
        {
            _services.Financial.SaveBatch([new FinancialEntryFileImport { Entry = item.Entry, AttachmentPath = item.Path, ExpectedSha256 = item.Sha256 }]);
            HasSavedEntries = true;
        }
        catch (Exception ex)
        {
            // On save failure the item stays queued and selected with the captured values.
            WindowHelpers.Error(this, ex, UiText.T("Validation"));
            return;
        }
        _items.Remove(item);
        _current = null;
        // Rows with the same content are looked up again, so they can see the just-saved
        // attachment as an existing duplicate.
        foreach (var other in _items.Where(x => string.Equals(x.Sha256, item.Sha256, StringComparison.OrdinalIgnoreCase)))
        {
            other.ExistingDuplicate = _services.Attachments.FindDuplicateBySha256(other.Sha256);
        }
        RefreshBatchDuplicateFlags();
        QueueGrid.Items.Refresh();
        UpdateBatchText();
        if (_items.Count == 0)
        {
            LoadEditor(null);
            Preview.LoadAsync(null);
        }
        else
        {
            QueueGrid.SelectedIndex = Math.Min(index, _items.Count - 1);
        }
    }

    /// <summary>
    /// Re-hashes the file and returns true only when it is unchanged. A changed file gets its new
    /// hash and a fresh duplicate lookup. Its analysis status, evidence, error and visa are reset
    /// and the user is warned, while the field values already in the entry are kept. Hashing errors
    /// are shown and also return false.
    /// </summary>
    private bool VerifySource(ReceiptItem item)
    {
        try
        {
            var currentHash = _services.Attachments.ComputeSha256(item.Path);
            if (string.Equals(currentHash, item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            item.Sha256 = currentHash;
            item.ExistingDuplicate = _services.Attachments.FindDuplicateBySha256(currentHash);
            item.AnalysisCompleted = false;
            item.Evidence = Array.Empty<ReceiptAnalysisEvidence>();
            item.AnalysisError = null;
            item.VisaFingerprint = null;
            RefreshBatchDuplicateFlags();
            QueueGrid.Items.Refresh();
            DuplicateText.Text = string.Empty;
            SetWarningSummary(item);
            WindowHelpers.Warning(this, UiText.T("FinancialBatchSourceChanged"), "QR Faktura");
            return false;
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, "QR Faktura");
            return false;
        }
    }

    /// <summary>
    /// Passes silently when there is no duplicate of either kind. Otherwise the user must confirm.
    /// </summary>
    private bool ConfirmDuplicateIfNeeded(ReceiptItem item)
        => (item.ExistingDuplicate is null && !item.DuplicateInBatch)
           || WindowHelpers.Confirm(this, UiText.T("FinancialBatchDuplicateConfirm"), UiText.T("FinancialBatchDuplicateReviewTitle"));

    /// <summary>
    /// Builds a text snapshot of everything that approval covers, including the entry's VAT rows as
    /// rebuilt by BuildVat. Values are formatted with default ToString, so the snapshot is only
    /// meant to be compared within this window, as Complete_Click does.
    /// </summary>
    private static string BuildFingerprint(ReceiptItem item)
    {
        const string separator = "|";
        object?[] parts =
        [
            item.HasDate,
            item.Entry.EntryDate,
            item.Entry.Counterparty,
            item.Entry.Description,
            item.Entry.Category,
            item.Entry.PaymentMethod,
            item.Entry.Amount,
            item.Entry.Notes,
            item.VatIncluded,
            item.VatRate,
            item.VatAmount,
            item.VatNeedsReview,
            string.Join(";", item.Entry.VatBreakdown.Select(v => $"{v.VatRate}:{v.GrossAmount}:{v.NetAmount}:{v.VatAmount}"))
        ];
        return string.Join(separator, parts);
    }

    /// <summary>
    /// Recounts hashes case-insensitively and flags every row whose hash occurs more than once.
    /// Example: hashes "AB", "ab" and "CD" flag the first two and clear the third.
    /// </summary>
    private void RefreshBatchDuplicateFlags()
    {
        var groups = _items
            .GroupBy(x => x.Sha256, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Count(), StringComparer.OrdinalIgnoreCase);
        foreach (var item in _items)
        {
            item.DuplicateInBatch = groups.TryGetValue(item.Sha256, out var count) && count > 1;
        }
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => SelectAdjacent(-1);

    private void Next_Click(object sender, RoutedEventArgs e) => SelectAdjacent(1);

    /// <summary>
    /// Moves the selection by delta, clamped to the queue bounds, after a non-validating capture of
    /// the current item. Example: at index 0 with delta -1, the clamp keeps index 0.
    /// </summary>
    private void SelectAdjacent(int delta)
    {
        if (_items.Count == 0)
        {
            return;
        }
        if (_current is not null)
        {
            CaptureEditor(_current, validate: false);
        }
        // When _current is not in the list, IndexOf gives -1, so moving forward lands on index 0.
        var index = _current is null ? 0 : _items.IndexOf(_current);
        index = Math.Clamp(index + delta, 0, _items.Count - 1);
        QueueGrid.SelectedIndex = index;
        QueueGrid.ScrollIntoView(QueueGrid.SelectedItem);
    }

    /// <summary>
    /// The focused editor's Tag names a ReceiptAnalysisField. The first evidence entry recorded for
    /// that field is highlighted in the preview. A missing item, a missing Tag or an unknown name
    /// clears the highlight.
    /// </summary>
    private async void EvidenceField_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_current is null || sender is not FrameworkElement { Tag: string tag } || !Enum.TryParse(tag, out ReceiptAnalysisField field))
        {
            _activeEvidenceField = null;
            Preview.ClearEvidence();
            return;
        }
        _activeEvidenceField = field;
        await Preview.ShowEvidenceAsync(_current.Evidence.FirstOrDefault(x => x.Field == field));
    }

    private void LargePreview_Click(object sender, RoutedEventArgs e)
    {
        OpenLargePreview();
    }

    /// <summary>
    /// Opens the large preview only when the current file still exists, passing the evidence of the
    /// last focused field if there is one.
    /// </summary>
    private void OpenLargePreview()
    {
        if (_current is null || !File.Exists(_current.Path))
        {
            return;
        }
        var evidence = _activeEvidenceField is null
            ? null
            : _current.Evidence.FirstOrDefault(x => x.Field == _activeEvidenceField);
        new ReceiptPreviewWindow(_current.Path, evidence) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Row button: selects and scrolls to the row whose data context it belongs to, which loads it
    /// through the selection handler.
    /// </summary>
    private void ReviewReceipt_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ReceiptItem item })
        {
            QueueGrid.SelectedItem = item;
            QueueGrid.ScrollIntoView(item);
        }
    }

    /// <summary>
    /// Offers a copy effect only for file drops in batch mode. Marking the event handled keeps
    /// child controls from overriding the effect.
    /// </summary>
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = !_singleReviewMode && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!_singleReviewMode
            && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            AddFiles(paths);
        }
    }

    /// <summary>
    /// Window-wide shortcuts. Ctrl+V adds files or an image from the clipboard, unless a text box
    /// has focus and the clipboard holds text, in which case normal pasting continues. Ctrl+Enter
    /// completes when a single review is approved and otherwise approves. Ctrl+Right and Ctrl+Left
    /// step through the queue.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_singleReviewMode && e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            && !(Keyboard.FocusedElement is TextBox && Clipboard.ContainsText()))
        {
            PasteFromClipboard();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (_singleReviewMode && _current?.VisaFingerprint is not null)
            {
                Complete_Click(this, new RoutedEventArgs());
            }
            else
            {
                Visa_Click(this, new RoutedEventArgs());
            }
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Right && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SelectAdjacent(1);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Left && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SelectAdjacent(-1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A file list on the clipboard wins over an image. An image is saved as a PNG under a temp
    /// subfolder, with a millisecond timestamp in its name, recorded for deletion on close, and
    /// queued like any other file. Errors are shown and nothing is added.
    /// </summary>
    private void PasteFromClipboard()
    {
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                AddFiles(Clipboard.GetFileDropList().Cast<string>());
                return;
            }
            if (!Clipboard.ContainsImage())
            {
                return;
            }
            var image = Clipboard.GetImage();
            if (image is null)
            {
                return;
            }
            var directory = Path.Combine(Path.GetTempPath(), "VelteLio", "PastedReceipts");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"Beleg_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            using (var stream = File.Create(path))
            {
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                encoder.Save(stream);
            }
            _temporaryClipboardFiles.Add(path);
            AddFiles([path]);
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("FinancialBatchAddFiles"));
        }
    }

    private void CleanupTemporaryClipboardFiles()
    {
        foreach (var file in _temporaryClipboardFiles)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Temporary receipt copies must never interfere with the user's session.
            }
        }
        _temporaryClipboardFiles.Clear();
    }

    /// <summary>
    /// Refreshes the empty drop zone and the status line. In batch mode it shows the open count,
    /// and in single-review mode whether the receipt is approved. UpdateActions then sets the same
    /// text again through UpdateBatchTextCoreOnly.
    /// </summary>
    private void UpdateBatchText()
    {
        UpdateWorkspaceVisualState();
        if (BatchText is null)
        {
            return;
        }
        BatchText.Text = _singleReviewMode
            ? _current?.VisaFingerprint is null
                ? UiText.T("FinancialBatchReviewAndVisa")
                : UiText.T("FinancialBatchReadyToCreate")
            : _items.Count == 0
                ? string.Empty
                : _items.Count == 1
                    ? UiText.T("FinancialBatchOpenOne")
                    : AppText.Format("FinancialBatchOpenCount", _items.Count);
        UpdateActions();
    }

    private void UpdateWorkspaceVisualState()
    {
        if (EmptyDropZone is not null)
        {
            EmptyDropZone.Visibility = !_singleReviewMode && _items.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        if (DetailHeadlineText is not null && _current is null)
        {
            DetailHeadlineText.Text = UiText.T("FinancialBatchNoSelection");
        }
    }

    /// <summary>
    /// Enables the actions for the current item. The null-forgiving IndexOf calls are reached only
    /// when enabled is true, because &amp;&amp; short-circuits when _current is null. Previous
    /// needs a row before, Next and Skip need a row after.
    /// </summary>
    private void UpdateActions()
    {
        if (VisaButton is null)
        {
            return;
        }
        var enabled = _current is not null && !_busy;
        VisaButton.IsEnabled = enabled;
        CompleteButton.IsEnabled = _singleReviewMode && enabled && _current?.VisaFingerprint is not null;
        AnalyzeButton.IsEnabled = enabled;
        PreviousButton.IsEnabled = !_singleReviewMode && enabled && _items.IndexOf(_current!) > 0;
        NextButton.IsEnabled = !_singleReviewMode && enabled && _items.IndexOf(_current!) >= 0 && _items.IndexOf(_current!) < _items.Count - 1;
        SkipButton.IsEnabled = NextButton.IsEnabled;
        if (_singleReviewMode)
        {
            VisaButton.Content = _current?.VisaFingerprint is null
                ? UiText.T("FinancialBatchVisa")
                : UiText.T("FinancialBatchUnvisa");
        }
        UpdateBatchTextCoreOnly();
    }

    /// <summary>
    /// The status text part of UpdateBatchText without calling UpdateActions, so UpdateActions can
    /// use it without recursion.
    /// </summary>
    private void UpdateBatchTextCoreOnly()
    {
        UpdateWorkspaceVisualState();
        if (BatchText is not null)
        {
            BatchText.Text = _singleReviewMode
                ? _current?.VisaFingerprint is null
                    ? UiText.T("FinancialBatchReviewAndVisa")
                    : UiText.T("FinancialBatchReadyToCreate")
                : _items.Count == 0
                    ? string.Empty
                    : _items.Count == 1
                        ? UiText.T("FinancialBatchOpenOne")
                        : AppText.Format("FinancialBatchOpenCount", _items.Count);
        }
    }

    /// <summary>
    /// Cancels any running analysis, ignoring errors from Cancel, then releases the token source
    /// and the runtime lease and clears both fields.
    /// </summary>
    private void DisposeAnalysisRuntime()
    {
        try
        {
            _analysisCts?.Cancel();
        }
        catch
        {
            // Window shutdown must not fail even if analysis already finished.
        }
        _analysisCts?.Dispose();
        _analysisCts = null;
        _analysisRuntime?.Dispose();
        _analysisRuntime = null;
    }

    /// <summary>
    /// All user-entered numbers go through the same parser with the UI culture, so editor,
    /// validation and capture accept the same formats.
    /// </summary>
    private static bool TryDecimal(string? text, out decimal value)
        => SwissNumberParser.TryParse(text, UiText.Culture, out value);

    /// <summary>
    /// Field-by-field copy of an entry, with its VAT rows copied as well, so changes on either side
    /// do not reach the other.
    /// </summary>
    private static FinancialEntry CloneEntry(FinancialEntry value)
    {
        return new FinancialEntry
        {
            Id = value.Id,
            EntryDate = value.EntryDate,
            EntryType = value.EntryType,
            Counterparty = value.Counterparty,
            Description = value.Description,
            Category = value.Category,
            PaymentMethod = value.PaymentMethod,
            Amount = value.Amount,
            Currency = value.Currency,
            Notes = value.Notes,
            IsCancelled = value.IsCancelled,
            CancelledAt = value.CancelledAt,
            CancelReason = value.CancelReason,
            CreatedAt = value.CreatedAt,
            UpdatedAt = value.UpdatedAt,
            VatBreakdown = [.. value.VatBreakdown.Select(CloneVat)]
        };
    }

    private static FinancialEntryVat CloneVat(FinancialEntryVat value)
        => new()
        {
            Id = value.Id,
            FinancialEntryId = value.FinancialEntryId,
            VatRate = value.VatRate,
            GrossAmount = value.GrossAmount,
            NetAmount = value.NetAmount,
            VatAmount = value.VatAmount
        };

    /// <summary>
    /// Per-file queue state: the fixed path, the current hash, the working entry, analysis status,
    /// evidence, VAT working values, duplicate flags and the visa fingerprint. It raises no change
    /// notifications, so callers refresh the grid after changing it.
    /// </summary>
    private sealed class ReceiptItem
    {
        public required string Path { get; init; }
        public required string Sha256 { get; set; }
        public required FinancialEntry Entry { get; init; }
        public string FileName => System.IO.Path.GetFileName(Path);
        public string FileExtension => System.IO.Path.GetExtension(Path).TrimStart('.').ToUpperInvariant();
        /// <summary>
        /// The badge is the upper-cased extension with "JPEG" shortened. Example: "scan.jpeg" shows
        /// "JPG", and a file without an extension shows "FILE".
        /// </summary>
        public string FileBadgeText
            => FileExtension switch
            {
                "JPEG" => "JPG",
                "" => "FILE",
                _ => FileExtension
            };
        public bool IsPdf => string.Equals(System.IO.Path.GetExtension(Path), ".pdf", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Shows a dash for non-positive amounts. Otherwise the currency comes first, for example
        /// "CHF 42.50", with the separators of the UI culture.
        /// </summary>
        public string AmountText => Entry.Amount <= 0
            ? "—"
            : string.Format(UiText.Culture, "{1} {0:N2}", Entry.Amount, Entry.Currency);
        /// <summary>
        /// Shows the date, or a dash when there is none, while no problem is flagged. Otherwise it
        /// shows the state text.
        /// </summary>
        public string SubtitleText
            => AnalysisError is null && ExistingDuplicate is null && !DuplicateInBatch
                ? (HasDate ? Entry.EntryDate.ToString("d", UiText.Culture) : "—")
                : StateText;
        /// <summary>
        /// True only when analysis succeeded, a date and a positive amount exist, VAT needs no
        /// review, and there is no duplicate of either kind.
        /// </summary>
        public bool IsReadyForList
            => AnalysisCompleted
               && AnalysisError is null
               && HasDate
               && Entry.Amount > 0
               && !VatNeedsReview
               && ExistingDuplicate is null
               && !DuplicateInBatch;
        public FinancialAttachmentDuplicate? ExistingDuplicate { get; set; }
        public bool DuplicateInBatch { get; set; }
        public bool AnalysisCompleted { get; set; }
        public string? AnalysisError { get; set; }
        public bool HasDate { get; set; }
        public IReadOnlyList<ReceiptAnalysisEvidence> Evidence { get; set; } = Array.Empty<ReceiptAnalysisEvidence>();
        public bool VatIncluded { get; set; }
        public bool VatNeedsReview { get; set; }
        public decimal VatRate { get; set; }
        public decimal VatAmount { get; set; }
        /// <summary>
        /// Null means not approved. Otherwise it holds BuildFingerprint's snapshot taken at
        /// approval.
        /// </summary>
        public string? VisaFingerprint { get; set; }
        public List<FinancialEntryVat> VatBreakdown { get; set; } = [];
        /// <summary>
        /// The first matching state wins, in this order: approved, analysis error, missing date,
        /// amount or VAT review, duplicate, not analyzed, and finally ready. For example, an
        /// approved duplicate shows as approved.
        /// </summary>
        public string StateText
        {
            get
            {
                if (VisaFingerprint is not null)
                {
                    return UiText.T("FinancialBatchStateVised");
                }
                if (AnalysisError is not null)
                {
                    return UiText.T("FinancialBatchStatusAnalysisErrorReview");
                }
                if (!HasDate || Entry.Amount <= 0 || VatNeedsReview)
                {
                    return UiText.T("FinancialBatchStateReview");
                }
                if (ExistingDuplicate is not null || DuplicateInBatch)
                {
                    return UiText.T("FinancialBatchStatusReadyDuplicateReview");
                }
                if (!AnalysisCompleted)
                {
                    return UiText.T("FinancialBatchStatusManualReview");
                }
                return UiText.T("FinancialBatchStateReady");
            }
        }
    }
}
