/*
 * Dialog code-behind for creating or editing one FinancialEntry. The constructor copies the entry
 * into the controls and clones its VAT lines into a working list. VAT handlers keep that list and
 * the rate and amount boxes in step. Newly chosen attachment files stay as pending paths, and for
 * income and expense entries they can be run through receipt analysis, whose reviewed result is
 * written back into the controls. Save_Click writes the controls back into the entry, captures
 * VAT, validates, and hands the entry and the prepared pending files to the financial service.
 * Closing the window cancels any running analysis through a shared token source.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class FinancialEntryWindow
{
    private readonly AppServices _services;
    private readonly FinancialEntry _entry;
    /// <summary>
    /// File paths the user added that are not stored yet. Duplicates are rejected
    /// case-insensitively. The list is cleared only after a successful save, and
    /// RemoveAttachment_Click drops single entries.
    /// </summary>
    private readonly List<string> _pendingFiles = new();
    /// <summary>
    /// Bound to AttachmentList. RefreshAttachments clears and rebuilds it completely, so items are
    /// never edited in place.
    /// </summary>
    private readonly ObservableCollection<AttachmentItem> _attachmentItems = new();
    private readonly ReceiptAnalysisService _receiptAnalysis = new();
    /// <summary>
    /// Cancelled and disposed by CancelAnalysis when the window closes. AnalyzeAttachmentAsync
    /// passes its token to the analyzer and checks it again after the await.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Working copy of the VAT lines, written to an entry only by CaptureVat. Zero lines means no
    /// VAT. One line mirrors the rate and amount boxes. More than one is a multi-rate split from
    /// the breakdown dialog, and the boxes are then read-only.
    /// </summary>
    private List<FinancialEntryVat> _vatBreakdown;
    /// <summary>
    /// Reentrancy guard: RecalculateSimpleVat returns while it is set. ApplyReviewedEntry sets it
    /// while toggling the checkbox, so the Changed handler cannot overwrite the reviewed breakdown.
    /// </summary>
    private bool _updatingVat;
    /// <summary>
    /// Set while added files are being analysed, so a second click cannot start another round
    /// during the await.
    /// </summary>
    private bool _attachmentBusy;

    public FinancialEntryWindow(AppServices services, FinancialEntry entry)
    {
        InitializeComponent();
        _services = services;
        _entry = entry;
        // Cloned so VAT edits leave the caller's entry untouched until Save_Click assigns a fresh
        // copy through CaptureVat.
        _vatBreakdown = entry.VatBreakdown.Select(CloneVat).ToList();
        // An Id of 0 marks an entry that has not been saved yet.
        Title = entry.Id == 0 ? UiText.T("FinancialEntryCreate") : UiText.T("FinancialEntryEdit");
        TitleText.Text = Title;
        ApplyLocalization();
        TypeText.Text = FinancialUi.EntryTypeLabel(entry.EntryType);
        DatePicker.SelectedDate = entry.EntryDate.ToDateTime(TimeOnly.MinValue);
        CounterpartyBox.Text = entry.Counterparty;
        DescriptionBox.Text = entry.Description;
        AmountBox.Text = entry.Amount.ToString("0.00", UiText.Culture);
        CurrencyBox.Text = entry.Currency;
        NotesBox.Text = entry.Notes ?? string.Empty;

        CategoryBox.ItemsSource = FinancialUi.ExpenseCategories();
        CategoryBox.SelectedValue = entry.Category;
        bool isExpense = entry.EntryType == FinancialEntryType.Expense;
        PaymentMethodBox.ItemsSource = FinancialUi.PaymentMethods(isExpense);
        PaymentMethodBox.SelectedValue = entry.PaymentMethod;
        // If the stored payment method is not offered for this entry type, nothing is selected, so
        // Unknown is selected instead.
        if (PaymentMethodBox.SelectedIndex < 0)
            PaymentMethodBox.SelectedValue = FinancialPaymentMethod.Unknown;

        ConfigureByType();
        LoadVatState();
        // ItemsSource must be set before RefreshAttachments fills the collection.
        // RefreshAttachments itself returns early while AttachmentList is still null.
        AttachmentList.ItemsSource = _attachmentItems;
        RefreshAttachments();
        // Cancels and disposes the token source once the window is gone, so an in-flight analysis
        // stops and opens no dialog.
        Closed += (_, _) => CancelAnalysis();
    }

    /// <summary>
    /// Null when nothing is selected, or when the list control is not yet assigned.
    /// </summary>
    private AttachmentItem? SelectedAttachment => AttachmentList?.SelectedItem as AttachmentItem;

    private void ApplyLocalization()
    {
        DateLabel.Text = UiText.T("Date");
        DescriptionLabel.Text = UiText.T("Description");
        CategoryLabel.Text = UiText.T("FinancialCategory");
        AmountLabel.Text = UiText.T("Amount");
        PaymentMethodLabel.Text = UiText.T("FinancialPaymentMethod");
        VatLabel.Text = UiText.T("FinancialVat");
        VatIncludedCheck.Content = UiText.T("FinancialVatIncluded");
        VatAmountLabel.Text = UiText.T("FinancialVatAmount");
        VatBreakdownButton.Content = UiText.T("FinancialVatMultiple");
        NotesLabel.Text = UiText.T("Notes");
        AttachmentsLabel.Text = UiText.T("FinancialAttachments");
        AddAttachmentButton.Content = UiText.T("FinancialAttachmentAdd");
        OpenAttachmentButton.Content = UiText.T("Open");
        RemoveAttachmentButton.Content = UiText.T("Remove");
        HintText.Text = UiText.T("FinancialEntryHint");
        CancelButton.Content = UiText.T("Cancel");
        SaveButton.Content = UiText.T("Save");
        VatInfoButton.ToolTip = UiText.T("InfoFinancialVatTitle");
        // The counterparty label reads as payee for expenses and as payer for every other type.
        CounterpartyLabel.Text = _entry.EntryType == FinancialEntryType.Expense
            ? UiText.T("FinancialPaidTo")
            : UiText.T("FinancialFromWhom");
    }

    private void ConfigureByType()
    {
        bool isIncome = _entry.EntryType == FinancialEntryType.OtherIncome;
        bool isExpense = _entry.EntryType == FinancialEntryType.Expense;
        Visibility counterpartyVisibility = Visibility.Visible;
        Visibility descriptionVisibility = Visibility.Visible;
        Visibility categoryVisibility = isExpense ? Visibility.Visible : Visibility.Collapsed;
        // VAT fields appear only for OtherIncome and Expense entries, and only when the financial
        // service allows them for this entry.
        Visibility vatVisibility = (isIncome || isExpense) && _services.Financial.VatFieldsShouldBeShown(_entry) ? Visibility.Visible : Visibility.Collapsed;

        CounterpartyPanel.Visibility = counterpartyVisibility;
        CounterpartyLabel.Visibility = counterpartyVisibility;
        // Hidden rows are set to height 0 so they take no space. Counterparty and description are
        // always visible here; only category and VAT can collapse.
        CounterpartyRow.Height = counterpartyVisibility == Visibility.Visible ? new GridLength(44) : new GridLength(0);

        DescriptionPanel.Visibility = descriptionVisibility;
        DescriptionLabel.Visibility = descriptionVisibility;
        DescriptionRow.Height = descriptionVisibility == Visibility.Visible ? new GridLength(44) : new GridLength(0);

        CategoryPanel.Visibility = categoryVisibility;
        CategoryLabel.Visibility = categoryVisibility;
        CategoryRow.Height = categoryVisibility == Visibility.Visible ? new GridLength(44) : new GridLength(0);

        VatPanel.Visibility = vatVisibility;
        VatLabel.Visibility = vatVisibility;
        VatInfoButton.Visibility = vatVisibility;
        VatRow.Height = vatVisibility == Visibility.Visible ? new GridLength(78) : new GridLength(0);
    }

    private void LoadVatState()
    {
        // The same condition as the VAT visibility in ConfigureByType. When it fails, the checkbox
        // is cleared and the boxes are disabled, but _vatBreakdown keeps its lines until
        // CaptureVat clears them on save.
        bool supported = _services.Financial.VatFieldsShouldBeShown(_entry)
                         && _entry.EntryType is FinancialEntryType.OtherIncome or FinancialEntryType.Expense;
        if (!supported)
        {
            VatIncludedCheck.IsChecked = false;
            UpdateVatEnabledState();
            return;
        }

        // With existing lines, the rate box shows the first line's rate and the amount box shows
        // the total. For example, lines at 10% with 9.09 VAT and at 5% with 2.38 VAT display "10"
        // and "11.47".
        if (_vatBreakdown.Count > 0)
        {
            VatIncludedCheck.IsChecked = true;
            VatRateBox.Text = _vatBreakdown[0].VatRate.ToString("0.##", UiText.Culture);
            VatAmountBox.Text = _vatBreakdown.Sum(x => x.VatAmount).ToString("0.00", UiText.Culture);
        }
        else
        {
            // A new entry starts with VAT ticked. An existing entry without lines starts unticked,
            // so the recalculation below then does nothing.
            VatIncludedCheck.IsChecked = _entry.Id == 0;
            VatRateBox.Text = _services.Financial.DefaultVatRateForNewEntries().ToString("0.##", UiText.Culture);
            VatAmountBox.Text = "0.00";
            RecalculateSimpleVat();
        }

        UpdateVatEnabledState();
    }

    private void VatIncludedCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Unticking discards every line, including a multi-rate split. Ticking again recomputes a
        // single line from the boxes.
        if (VatIncludedCheck.IsChecked != true)
            _vatBreakdown.Clear();
        else
            RecalculateSimpleVat();

        UpdateVatEnabledState();
    }

    /// <summary>
    /// Recalculation happens when focus leaves a box, not on every keystroke.
    /// </summary>
    private void AmountBox_LostFocus(object sender, RoutedEventArgs e) => RecalculateSimpleVat();
    private void VatRate_LostFocus(object sender, RoutedEventArgs e) => RecalculateSimpleVat();

    private void RecalculateSimpleVat()
    {
        // The null-conditional allows calls made before the checkbox exists. A multi-line
        // breakdown is never replaced by a single computed line.
        if (_updatingVat || VatIncludedCheck?.IsChecked != true || _vatBreakdown.Count > 1)
            return;
        // Unparsable text leaves the current amount and breakdown unchanged.
        if (!TryDecimal(AmountBox.Text, out decimal gross) || !TryDecimal(VatRateBox.Text, out decimal rate))
            return;

        try
        {
            _updatingVat = true;
            // Negative inputs are clamped to 0 before the service derives the VAT share contained
            // in the gross amount.
            var calculated = _services.Financial.CalculateVatFromGross(Math.Max(0, gross), Math.Max(0, rate));
            VatAmountBox.Text = calculated.VatAmount.ToString("0.00", UiText.Culture);
            // A positive gross amount becomes the single line. A gross of 0 leaves no lines, even
            // though the box shows the computed amount.
            _vatBreakdown = gross > 0 ? [calculated] : [];
        }
        finally
        {
            _updatingVat = false;
        }
    }

    private void UpdateVatEnabledState()
    {
        // Guards calls that arrive before the named controls are assigned.
        if (VatBreakdownButton == null)
            return;
        bool enabled = VatIncludedCheck.IsChecked == true;
        // Rate and amount stay editable only for zero or one line. A split is edited only through
        // the breakdown dialog.
        VatRateBox.IsEnabled = enabled && _vatBreakdown.Count <= 1;
        VatAmountBox.IsEnabled = enabled && _vatBreakdown.Count <= 1;
        VatBreakdownButton.IsEnabled = enabled;
    }

    private void VatInfo_Click(object sender, RoutedEventArgs e)
    {
        WindowHelpers.Info(this, UiText.T("InfoFinancialVatText"), UiText.T("InfoFinancialVatTitle"));
    }

    private void VatBreakdown_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any failure from parsing or from the dialog is caught below and shown as an error.
            decimal gross = WindowHelpers.ParseDecimal(AmountBox.Text, UiText.T("Amount"));
            if (gross <= 0)
            {
                WindowHelpers.Info(this, UiText.T("ErrorFinancialAmountPositive"), UiText.T("Validation"));
                return;
            }

            // The dialog receives the current gross amount and lines. The result replaces
            // _vatBreakdown only when the user confirms.
            var dialog = new FinancialVatBreakdownWindow(_services, gross, _vatBreakdown) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;

            // Cloned so this window owns its copies, separate from the dialog's list.
            _vatBreakdown = dialog.Breakdown.Select(CloneVat).ToList();
            VatIncludedCheck.IsChecked = _vatBreakdown.Count > 0;
            if (_vatBreakdown.Count > 0)
            {
                VatRateBox.Text = _vatBreakdown[0].VatRate.ToString("0.##", UiText.Culture);
                VatAmountBox.Text = _vatBreakdown.Sum(x => x.VatAmount).ToString("0.00", UiText.Culture);
            }
            UpdateVatEnabledState();
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("FinancialVatBreakdown"));
        }
    }

    /// <summary>
    /// Async void event handler. Exceptions inside AnalyzeAttachmentAsync are caught there, so none
    /// reach this await.
    /// </summary>
    private async void AddAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (_attachmentBusy)
            return;

        var files = WindowHelpers.ChooseOpenFiles(this, UiText.T("FinancialAttachmentFileFilter"), null,
            UiText.T("FinancialAttachmentAdd"));
        if (files.Count == 0)
            return;

        var addedFiles = new List<string>();
        foreach (string path in files)
        {
            try
            {
                // Each file is prepared on its own. A failing file shows an error and is skipped,
                // and the loop continues with the rest.
                _services.Attachments.PrepareFile(path);
                // Only newly added paths go into addedFiles, so re-adding a pending file does not
                // analyse it again.
                if (!_pendingFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    _pendingFiles.Add(path);
                    addedFiles.Add(path);
                }
            }
            catch (Exception ex)
            {
                WindowHelpers.Error(this, ex, UiText.T("FinancialAttachments"));
            }
        }
        RefreshAttachments();

        // Analysis needs an income or expense entry, installed model files, and a loaded runtime.
        // Otherwise the files just stay pending.
        if (_entry.EntryType is not (FinancialEntryType.OtherIncome or FinancialEntryType.Expense) ||
            !AssistantModelFiles.AreInstalled ||
            !AssistantRuntimeService.Instance.IsLoaded)
        {
            return;
        }

        _attachmentBusy = true;
        AddAttachmentButton.IsEnabled = false;
        try
        {
            // Supported files are analysed one after another, and each may open its own review
            // dialog.
            foreach (string file in addedFiles.Where(ReceiptAnalysisService.IsSupportedFile))
                await AnalyzeAttachmentAsync(file);
        }
        finally
        {
            _attachmentBusy = false;
            // The window may have closed during the awaits, so the button is re-enabled only while
            // it is still loaded.
            if (IsLoaded)
                AddAttachmentButton.IsEnabled = true;
        }
    }

    private async Task AnalyzeAttachmentAsync(string path)
    {
        try
        {
            AnalysisStatusText.Text = UiText.T("ReceiptAnalysisStatusPreparing") + " " + Path.GetFileName(path);
            var analysis = await _receiptAnalysis.AnalyzeAsync(path, _entry.EntryType,
                UiText.CurrentLanguage, null, _lifetimeCts.Token);

            // Stops if the window closed while the analysis was running, so no review dialog opens
            // over a closed owner.
            if (_lifetimeCts.IsCancellationRequested || !IsLoaded)
                return;

            // The review dialog is seeded with the current unsaved control values, not with the
            // stored entry.
            var batch = new FinancialReceiptBatchImportWindow(
                _services,
                _entry.EntryType,
                _entry.EntryDate.Year,
                path,
                analysis,
                BuildReviewSeed())
            { Owner = this };

            // The reviewed values go into the controls only. The entry is changed later, by
            // Save_Click.
            if (batch.ShowDialog() == true && batch.ReviewedEntry != null)
                ApplyReviewedEntry(batch.ReviewedEntry);

            AnalysisStatusText.Text = string.Empty;
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AnalysisStatusText.Text = string.Empty;
            AppLog.Error("Single receipt analysis failed in WPF financial entry window. " +
                         $"File='{Path.GetFileName(path)}'; EntryType={_entry.EntryType}; " +
                         $"EntryDateYear={_entry.EntryDate.Year}; FullPath='{path}'", ex);
            WindowHelpers.Warning(this,
                UiText.T("ReceiptAnalysisFailed") + "\n\n" + ex.Message,
                UiText.T("ReceiptAnalysisTitle"));
        }
    }

    /// <summary>
    /// Maps the controls the same way Save_Click does, but without validation and without touching
    /// _entry. An unparsable amount becomes 0.
    /// </summary>
    private FinancialEntry BuildReviewSeed()
    {
        var seed = new FinancialEntry
        {
            Id = _entry.Id,
            EntryDate = DateOnly.FromDateTime(DatePicker.SelectedDate ?? DateTime.Today),
            EntryType = _entry.EntryType,
            Counterparty = CounterpartyBox.Text.Trim(),
            Description = DescriptionBox.Text.Trim(),
            Category = _entry.EntryType == FinancialEntryType.Expense
                ? (CategoryBox.SelectedValue is FinancialCategory category ? category : FinancialCategory.OtherExpense)
                : (_entry.EntryType == FinancialEntryType.OtherIncome ? FinancialCategory.OtherIncome : FinancialCategory.None),
            PaymentMethod = PaymentMethodBox.SelectedValue is FinancialPaymentMethod p ? p : FinancialPaymentMethod.Unknown,
            Amount = TryDecimal(AmountBox.Text, out decimal amount) ? amount : 0,
            Currency = _entry.Currency,
            Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim()
        };
        // CaptureVat fills the seed's VAT lines and, with one line or none, also rebuilds
        // _vatBreakdown from the boxes.
        if (VatIncludedCheck.IsChecked == true)
            CaptureVat(seed);
        return seed;
    }

    /// <summary>
    /// Copies the reviewed fields into the controls. Notes and currency are not taken from the
    /// reviewed entry.
    /// </summary>
    private void ApplyReviewedEntry(FinancialEntry reviewed)
    {
        DatePicker.SelectedDate = reviewed.EntryDate.ToDateTime(TimeOnly.MinValue);
        CounterpartyBox.Text = reviewed.Counterparty;
        DescriptionBox.Text = reviewed.Description;
        CategoryBox.SelectedValue = reviewed.Category;
        PaymentMethodBox.SelectedValue = reviewed.PaymentMethod;
        AmountBox.Text = reviewed.Amount.ToString("0.00", UiText.Culture);

        _vatBreakdown = reviewed.VatBreakdown.Select(CloneVat).ToList();
        // Holds the guard while ticking the checkbox, so the Changed handler keeps the reviewed
        // lines instead of recomputing them.
        _updatingVat = true;
        try { VatIncludedCheck.IsChecked = _vatBreakdown.Count > 0; }
        finally { _updatingVat = false; }
        // Uses the first line's rate, or the service default when there are no lines.
        decimal rate = _vatBreakdown.FirstOrDefault()?.VatRate ?? _services.Financial.DefaultVatRateForNewEntries();
        VatRateBox.Text = rate.ToString("0.##", UiText.Culture);
        VatAmountBox.Text = _vatBreakdown.Sum(x => x.VatAmount).ToString("0.00", UiText.Culture);
        UpdateVatEnabledState();
    }

    private void AttachmentList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedAttachment();
    }

    private void OpenAttachment_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedAttachment();
    }

    private void OpenSelectedAttachment()
    {
        if (SelectedAttachment == null)
            return;
        try
        {
            // A stored attachment is fetched into a file through the attachment service. A pending
            // item opens its original path. Nothing opens if the file does not exist.
            string? file = SelectedAttachment.AttachmentId.HasValue
                ? _services.Attachments.MaterializeVerified(SelectedAttachment.AttachmentId.Value)
                : SelectedAttachment.PendingPath;
            if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
                WindowHelpers.OpenFile(file);
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("FinancialAttachments"));
        }
    }

    private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        var item = SelectedAttachment;
        if (item == null)
            return;

        // A stored attachment is removed at once through the service, with the text entered in the
        // prompt, without waiting for Save. A pending file is only dropped from the list.
        if (item.AttachmentId is int attachmentId)
        {
            var prompt = new TextPromptWindow(
                UiText.T("Remove"),
                UiText.T("FinancialAttachmentRemoveReasonPrompt"),
                true) { Owner = this };
            if (prompt.ShowDialog() != true)
                return;
            try
            {
                _services.Attachments.Remove(attachmentId, prompt.Value);
            }
            catch (Exception ex)
            {
                WindowHelpers.Error(this, ex, UiText.T("FinancialAttachments"));
                // Returns on failure without rebuilding the list, so the item stays visible.
                return;
            }
        }
        else if (!string.IsNullOrWhiteSpace(item.PendingPath))
        {
            _pendingFiles.RemoveAll(x => string.Equals(x, item.PendingPath, StringComparison.OrdinalIgnoreCase));
        }
        RefreshAttachments();
    }

    /// <summary>
    /// Lists the stored, non-removed attachments first, only for saved entries, then the pending
    /// files marked as new.
    /// </summary>
    private void RefreshAttachments()
    {
        if (AttachmentList == null)
            return;
        _attachmentItems.Clear();
        if (_entry.Id > 0)
        {
            foreach (var attachment in _services.Attachments.GetAttachments(_entry.Id).Where(x => !x.IsRemoved))
            {
                _attachmentItems.Add(new AttachmentItem
                {
                    AttachmentId = attachment.Id,
                    Display = $"{attachment.OriginalFileName}  ({(attachment.OriginalSize / 1024.0).ToString("N0", UiText.Culture)} KB)"
                });
            }
        }

        foreach (string path in _pendingFiles)
        {
            var info = new FileInfo(path);
            string size;
            // A pending file that can no longer be read shows "?" instead of a size.
            try { size = $"{(info.Length / 1024.0).ToString("N0", UiText.Culture)} KB"; }
            catch (IOException) { size = "?"; }
            _attachmentItems.Add(new AttachmentItem
            {
                PendingPath = path,
                Display = $"{info.Name}  ({size})  [{UiText.T("FinancialAttachmentNew")}]"
            });
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            decimal amount = WindowHelpers.ParseDecimal(AmountBox.Text, UiText.T("Amount"));
            // A zero or negative amount is rejected before any field of _entry is written.
            if (amount <= 0)
            {
                WindowHelpers.Info(this, UiText.T("ErrorFinancialAmountPositive"), UiText.T("Validation"));
                AmountBox.Focus();
                return;
            }

            // Fields are written into the caller's entry before ValidateForSave. A later failure
            // therefore leaves the edited values in that object.
            _entry.EntryDate = DateOnly.FromDateTime(DatePicker.SelectedDate ?? DateTime.Today);
            _entry.Counterparty = CounterpartyBox.Text.Trim();
            _entry.Description = DescriptionBox.Text.Trim();
            _entry.Amount = amount;
            _entry.PaymentMethod = PaymentMethodBox.SelectedValue is FinancialPaymentMethod method ? method : FinancialPaymentMethod.Unknown;
            _entry.Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
            _entry.Category = _entry.EntryType == FinancialEntryType.Expense
                ? (CategoryBox.SelectedValue is FinancialCategory category ? category : FinancialCategory.OtherExpense)
                : (_entry.EntryType == FinancialEntryType.OtherIncome ? FinancialCategory.OtherIncome : FinancialCategory.None);

            CaptureVat(_entry);
            _services.Financial.ValidateForSave(_entry);
            // Pending files are prepared again at save time. They are cleared only after Save
            // returns, so a failure keeps them for another try.
            var preparedFiles = _services.Attachments.PrepareFiles(_pendingFiles);
            _services.Financial.Save(_entry, preparedFiles);
            _pendingFiles.Clear();
            DialogResult = true;
        }
        catch (InvalidOperationException ex)
        {
            WindowHelpers.Warning(this, ex.Message, UiText.T("Validation"));
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("Validation"));
        }
    }

    private void CaptureVat(FinancialEntry target)
    {
        // VAT is kept only when the panel is visible, the box is ticked, and the type is income or
        // expense. Otherwise the target's lines are cleared.
        bool supports = VatPanel.Visibility == Visibility.Visible
                        && VatIncludedCheck.IsChecked == true
                        && target.EntryType is FinancialEntryType.OtherIncome or FinancialEntryType.Expense;
        if (!supports)
        {
            target.VatBreakdown.Clear();
            return;
        }

        // With one line or none, a single line is rebuilt from the boxes, with VAT capped at the
        // amount. For example, amount 108.10 and VAT 8.10 give net 100.00, and VAT 150 on amount
        // 100 gives VAT 100 and net 0.
        if (_vatBreakdown.Count <= 1)
        {
            decimal rate = WindowHelpers.ParseDecimal(VatRateBox.Text, UiText.T("FinancialVat"));
            decimal vat = Math.Min(target.Amount, WindowHelpers.ParseDecimal(VatAmountBox.Text, UiText.T("FinancialVatAmount")));
            _vatBreakdown = target.Amount <= 0
                ? []
                : [new FinancialEntryVat
                {
                    VatRate = rate,
                    GrossAmount = target.Amount,
                    VatAmount = vat,
                    NetAmount = Math.Round(target.Amount - vat, 2, MidpointRounding.AwayFromZero)
                }];
        }
        // The target gets clones, so it never shares line objects with this window's list.
        target.VatBreakdown = _vatBreakdown.Select(CloneVat).ToList();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter saves from any focused control, running the same path as the Save button.
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Save_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void CancelAnalysis()
    {
        // Exceptions from Cancel are ignored so that the dispose still runs.
        try { _lifetimeCts.Cancel(); } catch { /* ignore */ }
        _lifetimeCts.Dispose();
    }

    /// <summary>
    /// A non-throwing parse in the UI culture, used where bad input should just be skipped.
    /// </summary>
    private static bool TryDecimal(string? text, out decimal value) =>
        SwissNumberParser.TryParse(text, UiText.Culture, out value);

    /// <summary>
    /// Copies every field, including the ids, so existing lines keep their link to the stored
    /// entry.
    /// </summary>
    private static FinancialEntryVat CloneVat(FinancialEntryVat value) => new()
    {
        Id = value.Id,
        FinancialEntryId = value.FinancialEntryId,
        VatRate = value.VatRate,
        GrossAmount = value.GrossAmount,
        NetAmount = value.NetAmount,
        VatAmount = value.VatAmount
    };

    /// <summary>
    /// A list row is either a stored attachment, with an AttachmentId, or a new file, with a
    /// PendingPath. The open and remove handlers branch on which one is set.
    /// </summary>
    private sealed class AttachmentItem
    {
        public int? AttachmentId { get; init; }
        public string? PendingPath { get; init; }
        public required string Display { get; init; }
    }
}
