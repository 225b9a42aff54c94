/*
 * Turns a free-text request into a product proposal through the assistant service and lets the
 * user edit the proposed fields. On confirmation it validates the fields and builds a
 * Domain.Product. It then asks the translation service for translations of the name and
 * description, stores both in DraftResult and closes with a true dialog result. Generation and
 * confirmation share one cancellation token source, and the _busy flag set through SetBusy keeps
 * them from overlapping while disabling the inputs. Confirmation is possible only after
 * ShowProposal has run, which is tracked by _hasProposal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelteLio.Wpf.Views;

public partial class ProductAiDraftWindow : Window
{
    private readonly decimal _defaultVatRate;
    /// <summary>
    /// Receives the trimmed SKU and 0, and a true result blocks confirmation; the call uses ?. with
    /// == true, so a null callback means no duplicate check.
    /// </summary>
    private readonly Func<string, int, bool> _skuExists;
    private readonly Application.Services.Assistant.ProductDraftAssistantService _assistantService = new();
    private readonly Application.Services.Assistant.ProductTranslationAssistantService _translationService = new();
    /// <summary>
    /// Shared by generation and translation; it is cancelled on Closing only while busy and
    /// disposed on Closed, so neither operation can start after the window has closed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private bool _busy;
    /// <summary>
    /// Set only by ShowProposal and cleared at the start of each generation; it gates ConfirmAsync
    /// and the Confirm button's enabled state in SetBusy.
    /// </summary>
    private bool _hasProposal;
    /// <summary>
    /// Holds the rich-text description: the preview box shows only its plain-text conversion, so
    /// this field, not the preview, goes into the product and the translation request.
    /// </summary>
    private string _description = string.Empty;

    /// <summary>
    /// Assigned only after translation succeeds, just before DialogResult becomes true, so it stays
    /// null when the user cancels or translation fails.
    /// </summary>
    internal ProductAiDraftResult? DraftResult { get; private set; }

    public ProductAiDraftWindow(decimal defaultVatRate, Func<string, int, bool> skuExists)
    {
        InitializeComponent();
        // Clamping turns 120 into 100 and -5 into 0, so the initial VAT text and the rate passed
        // to the assistant lie in the range ConfirmAsync accepts for VAT.
        _defaultVatRate = Math.Clamp(defaultVatRate, 0m, 100m);
        _skuExists = skuExists;
        ApplyLocalizedText();
        // SelectedDiscountType and SelectDiscountType cast the items back to DiscountOption, so
        // the ItemsSource must keep holding this record type.
        DiscountModeBox.ItemsSource = new[]
        {
            new DiscountOption(Domain.DiscountType.Percent, Infrastructure.UiText.T("DiscountTypePercent")),
            new DiscountOption(Domain.DiscountType.Amount, Infrastructure.UiText.T("DiscountTypeAmount"))
        };
        // Index 0 is Percent, the same type SelectedDiscountType falls back to when nothing is
        // selected.
        DiscountModeBox.SelectedIndex = 0;
        VatBox.Text = _defaultVatRate.ToString("0.##", Infrastructure.UiText.Culture);
        PriceBox.Text = "0.00";
        DiscountFromBox.Text = "0.00";
        DiscountValueBox.Text = "0.00";
        UnitBox.Text = Infrastructure.UiText.T("DefaultUnitPiece");
        StatusText.Text = Infrastructure.UiText.T("ProductAiStatusReady");
        // Cancelling makes a pending generation or translation end in OperationCanceledException,
        // which both methods swallow without a message.
        Closing += (_, _) =>
        {
            if (_busy) _cts.Cancel();
        };
        // The cursor is reset here because SetBusy(false) is skipped once the window is unloaded
        // or after a successful confirmation, and the override would otherwise keep the wait
        // cursor application-wide.
        Closed += (_, _) =>
        {
            Mouse.OverrideCursor = null;
            _cts.Dispose();
        };
        Loaded += (_, _) => RequestBox.Focus();
    }

    private void ApplyLocalizedText()
    {
        Title = Infrastructure.UiText.T("ProductAiTitle");
        TitleText.Text = Infrastructure.UiText.T("ProductAiTitle");
        IntroText.Text = Infrastructure.UiText.T("ProductAiIntro");
        RequestLabel.Text = Infrastructure.UiText.T("ProductAiRequestLabel");
        GenerateButton.Content = Infrastructure.UiText.T("ProductAiGenerate");
        ProposalTitle.Text = Infrastructure.UiText.T("ProductAiProposalHeadline");
        SkuLabel.Text = Infrastructure.UiText.T("SkuRequired");
        NameLabel.Text = Infrastructure.UiText.T("NameDeRequired");
        DescriptionLabel.Text = Infrastructure.UiText.T("DescriptionDe");
        EditDescriptionButton.Content = Infrastructure.UiText.T("EditRichText");
        UnitLabel.Text = Infrastructure.UiText.T("Unit");
        PriceLabel.Text = Infrastructure.UiText.T("Price");
        VatLabel.Text = Infrastructure.UiText.T("VatPercent");
        DiscountFromLabel.Text = Infrastructure.UiText.T("DiscountFromQuantity");
        DiscountTypeLabel.Text = Infrastructure.UiText.T("DiscountType");
        DiscountValueLabel.Text = Infrastructure.UiText.T("DiscountValue");
        PriceInPercentLabel.Text = Infrastructure.UiText.T("PriceInPercent");
        PercentBasedCheck.Content = null;
        ConfirmButton.Content = Infrastructure.UiText.T("ProductAiConfirm");
        CancelButton.Content = Infrastructure.UiText.T("Cancel");
    }

    private async void Generate_Click(object sender, RoutedEventArgs e) => await GenerateAsync();

    private async Task GenerateAsync()
    {
        // Re-entry guard: a click while generating or translating is ignored.
        if (_busy) return;
        if (string.IsNullOrWhiteSpace(RequestBox.Text))
        {
            Infrastructure.WindowHelpers.Info(this,
                Infrastructure.UiText.T("ProductAiRequestRequired"), Title);
            RequestBox.Focus();
            return;
        }

        SetBusy(true);
        // The old proposal is hidden and Confirm disabled before the request, so a failed or
        // cancelled generation leaves nothing stale to confirm.
        ProposalPanel.Visibility = Visibility.Collapsed;
        _hasProposal = false;
        ConfirmButton.IsEnabled = false;
        Progress.Value = 0;
        try
        {
            // A Progress<T> created on the UI thread posts its reports back to that thread, which
            // lets UpdateProgress touch controls directly.
            var progress = new Progress<Application.Services.Assistant.ProductDraftProgress>(UpdateProgress);
            var proposal = await _assistantService.CreateProposalAsync(
                RequestBox.Text.Trim(), _defaultVatRate, Infrastructure.UiText.CurrentLanguage, progress, _cts.Token);
            // The window may have closed during the await; its controls are then left untouched.
            if (IsLoaded) ShowProposal(proposal);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Application.Services.AppLog.Error("Product AI proposal generation failed in WPF.", exception);
            if (IsLoaded)
            {
                StatusText.Text = Infrastructure.UiText.T("ProductAiFailed");
                Infrastructure.WindowHelpers.Warning(this,
                    Infrastructure.UiText.T("ProductAiFailed"), Title);
            }
        }
        finally
        {
            // When the window is no longer loaded, the Closed handler resets the cursor instead.
            if (IsLoaded) SetBusy(false);
        }
    }

    /// <summary>
    /// Copies every proposal value into the editable fields, formatted with the UI culture: a price
    /// of 12.5 shows as "12.50" and a VAT rate of 8.10 as "8.1".
    /// </summary>
    private void ShowProposal(Application.Services.Assistant.ProductDraftProposal proposal)
    {
        SkuBox.Text = proposal.Sku;
        NameBox.Text = proposal.NameDe;
        _description = proposal.DescriptionDe;
        DescriptionPreviewBox.Text = Application.Services.RichTextContent.ToPlainText(_description);
        UnitBox.Text = proposal.Unit;
        PriceBox.Text = proposal.UnitPrice.ToString("0.00", Infrastructure.UiText.Culture);
        VatBox.Text = proposal.VatRate.ToString("0.##", Infrastructure.UiText.Culture);
        DiscountFromBox.Text = proposal.DiscountFromQuantity.ToString("0.##", Infrastructure.UiText.Culture);
        SelectDiscountType(proposal.DiscountMode);
        DiscountValueBox.Text = proposal.DiscountValue.ToString("0.##", Infrastructure.UiText.Culture);
        PercentBasedCheck.IsChecked = proposal.IsPercentBased;
        // SetResourceReference keeps the background following the named brush resource, and the
        // warning brush marks a price the proposal flags for review.
        PriceBox.SetResourceReference(Control.BackgroundProperty, proposal.RequiresPriceReview
            ? "WarningSubtleBrush" : "InputBackgroundBrush");
        PriceBox.ToolTip = proposal.RequiresPriceReview
            ? Infrastructure.UiText.T("ProductAiPriceReviewTip") : null;
        ProposalPanel.Visibility = Visibility.Visible;
        _hasProposal = true;
        ConfirmButton.IsEnabled = true;
        StatusText.Text = Infrastructure.UiText.T("ProductAiStatusComplete");
        Progress.Value = 100;
    }

    private void EditDescription_Click(object sender, RoutedEventArgs e)
    {
        // The description is replaced only when TryEdit returns true; otherwise the previous rich
        // text stays.
        if (RichTextEditorWindow.TryEdit(this, _description,
            Domain.CustomerLanguage.DE, out var edited))
        {
            _description = edited;
            DescriptionPreviewBox.Text = Application.Services.RichTextContent.ToPlainText(_description);
        }
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e) => await ConfirmAsync();

    private async Task ConfirmAsync()
    {
        // Needs an idle window and a shown proposal, mirroring the Confirm button's enabled state.
        if (_busy || !_hasProposal) return;
        var sku = SkuBox.Text.Trim();
        var name = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(name))
        {
            Infrastructure.WindowHelpers.Warning(this,
                Infrastructure.UiText.T("SkuAndNameRequired"), Infrastructure.UiText.T("Validation"));
            (string.IsNullOrWhiteSpace(sku) ? SkuBox : NameBox).Focus();
            return;
        }
        if (_skuExists?.Invoke(sku, 0) == true)
        {
            Infrastructure.WindowHelpers.Warning(this,
                AppText.Format("ProductSkuAlreadyExists", sku), Infrastructure.UiText.T("Validation"));
            SkuBox.Focus();
            SkuBox.SelectAll();
            return;
        }

        Domain.Product product;
        // Every parse runs in one try: the first field that fails throws InvalidOperationException
        // with a localized message, which is shown as the warning, and nothing is built.
        try
        {
            var discountType = SelectedDiscountType();
            var price = ParseBoundedDecimal(PriceBox.Text, Infrastructure.UiText.T("Price"), 0m, 1_000_000m);
            var vat = ParseBoundedDecimal(VatBox.Text, Infrastructure.UiText.T("VatPercent"), 0m, 100m);
            var discountFrom = ParseBoundedDecimal(DiscountFromBox.Text,
                Infrastructure.UiText.T("DiscountFromQuantity"), 0m, 1_000_000m);
            var discountValue = ParseBoundedDecimal(DiscountValueBox.Text,
                Infrastructure.UiText.T("DiscountValue"), 0m, discountType == Domain.DiscountType.Percent ? 100m : 1_000_000m);
            product = new Domain.Product
            {
                Sku = sku,
                NameDe = name,
                DescriptionDe = _description,
                Unit = string.IsNullOrWhiteSpace(UnitBox.Text) ? Infrastructure.UiText.T("DefaultUnitPiece") : UnitBox.Text.Trim(),
                UnitPrice = price,
                VatRate = vat,
                DiscountFromQuantity = discountFrom,
                DiscountMode = discountType,
                IsPercentBased = PercentBasedCheck.IsChecked == true,
                IsActive = true
            };
            product.DiscountValue = discountValue;
        }
        catch (Exception exception)
        {
            Infrastructure.WindowHelpers.Warning(this, exception.Message, Infrastructure.UiText.T("Validation"));
            return;
        }

        SetBusy(true);
        StatusText.Text = Infrastructure.UiText.T("ProductAiStatusTranslating");
        Progress.Value = 0;
        try
        {
            // Reported values are clamped, so 120 shows as a full bar rather than overflowing.
            var translationProgress = new Progress<int>(value => Progress.Value = Math.Clamp(value, 0, 100));
            // Receives the trimmed name and the rich-text description, not the plain-text preview.
            var translations = await _translationService.TranslateAsync(
                name, _description, translationProgress, _cts.Token);
            DraftResult = new ProductAiDraftResult(product, translations);
            StatusText.Text = Infrastructure.UiText.T("ProductAiStatusReadyToSave");
            Progress.Value = 100;
            // Setting DialogResult closes the modal window, and the caller then reads DraftResult.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Application.Services.AppLog.Error("Automatic WPF product translation after AI draft confirmation failed.", exception);
            if (IsLoaded)
            {
                StatusText.Text = Infrastructure.UiText.T("ProductAiTranslationFailed");
                Infrastructure.WindowHelpers.Warning(this,
                    Infrastructure.UiText.T("ProductAiTranslationFailed"), Title);
            }
        }
        finally
        {
            // After a successful confirmation the window is closing, so the inputs stay disabled
            // and the Closed handler resets the cursor.
            if (IsLoaded && DialogResult != true) SetBusy(false);
        }
    }

    private void UpdateProgress(Application.Services.Assistant.ProductDraftProgress progress)
    {
        if (!IsLoaded) return;
        Progress.Value = Math.Clamp(progress.Percentage, 0, 100);
        // Stages without a mapping fall back to the preparing text.
        StatusText.Text = progress.Stage switch
        {
            Application.Services.Assistant.ProductDraftStage.Preparing => Infrastructure.UiText.T("ProductAiStatusPreparing"),
            Application.Services.Assistant.ProductDraftStage.LoadingModel => Infrastructure.UiText.T("ProductAiStatusLoadingModel"),
            Application.Services.Assistant.ProductDraftStage.UnderstandingRequest => Infrastructure.UiText.T("ProductAiStatusUnderstanding"),
            Application.Services.Assistant.ProductDraftStage.BuildingProposal => Infrastructure.UiText.T("ProductAiStatusBuilding"),
            Application.Services.Assistant.ProductDraftStage.Completed => Infrastructure.UiText.T("ProductAiStatusComplete"),
            _ => Infrastructure.UiText.T("ProductAiStatusPreparing")
        };
    }

    /// <summary>
    /// Disables every input while busy; when not busy, Confirm is re-enabled only if a proposal
    /// exists.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RequestBox.IsEnabled = !busy;
        GenerateButton.IsEnabled = !busy;
        SkuBox.IsEnabled = !busy;
        NameBox.IsEnabled = !busy;
        EditDescriptionButton.IsEnabled = !busy;
        UnitBox.IsEnabled = !busy;
        PriceBox.IsEnabled = !busy;
        VatBox.IsEnabled = !busy;
        DiscountFromBox.IsEnabled = !busy;
        DiscountModeBox.IsEnabled = !busy;
        DiscountValueBox.IsEnabled = !busy;
        PercentBasedCheck.IsEnabled = !busy;
        ConfirmButton.IsEnabled = !busy && _hasProposal;
        // OverrideCursor applies to the whole application, which is why the Closed handler also
        // clears it.
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    private void DiscountMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateDiscountLimitHint();

    private void DiscountValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Unparsable text is left as typed, and ConfirmAsync reports it later.
        if (!TryParseDecimal(DiscountValueBox.Text, out var value)) return;
        var max = SelectedDiscountType() == Domain.DiscountType.Percent ? 100m : 1_000_000m;
        // Clamps to the limit of the selected type: "150" becomes "100" in Percent mode and "-3"
        // becomes "0".
        DiscountValueBox.Text = Math.Clamp(value, 0, max).ToString("0.##", Infrastructure.UiText.Culture);
    }

    private void UpdateDiscountLimitHint()
    {
        // Guards against the handler running during XAML loading before the named field has been
        // assigned.
        if (DiscountValueBox is null) return;
        DiscountValueBox.ToolTip = SelectedDiscountType() == Domain.DiscountType.Percent
            ? "0–100 " + Infrastructure.UiText.T("DiscountTypePercent")
            : "0–1'000'000 " + Infrastructure.UiText.T("DiscountTypeAmount");
    }

    private Domain.DiscountType SelectedDiscountType()
        => (DiscountModeBox.SelectedItem as DiscountOption)?.Value ?? Domain.DiscountType.Percent;

    private void SelectDiscountType(Domain.DiscountType value)
    {
        // When no option matches, FirstOrDefault yields null, SelectedIndex becomes -1 and the
        // next line falls back to Percent.
        DiscountModeBox.SelectedItem = (DiscountModeBox.ItemsSource as IEnumerable<DiscountOption>)?
            .FirstOrDefault(option => option.Value == value);
        if (DiscountModeBox.SelectedIndex < 0) DiscountModeBox.SelectedIndex = 0;
        UpdateDiscountLimitHint();
    }

    /// <summary>
    /// Throws instead of returning a flag, so ConfirmAsync can show the message directly; for
    /// example, VAT "120" with bounds 0 to 100 produces the range message.
    /// </summary>
    private static decimal ParseBoundedDecimal(string value, string fieldName, decimal min, decimal max)
    {
        if (!TryParseDecimal(value, out var parsed))
            throw new InvalidOperationException(fieldName + ": " + Infrastructure.UiText.T("InvalidAmount"));
        if (parsed < min || parsed > max)
            throw new InvalidOperationException(AppText.Format("ValueRangeValidation", fieldName,
                min.ToString("N0", Infrastructure.UiText.Culture),
                max.ToString("N2", Infrastructure.UiText.Culture)));
        return parsed;
    }

    /// <summary>
    /// The lost-focus clamp and confirmation parsing both go through this one parser with the UI
    /// culture, so they accept the same input.
    /// </summary>
    private static bool TryParseDecimal(string value, out decimal parsed)
        => Application.Services.SwissNumberParser.TryParse(value, Infrastructure.UiText.Culture, out parsed);

    private sealed record DiscountOption(Domain.DiscountType Value, string Text)
    {
        /// <summary>
        /// The combo box displays items through ToString, so this supplies the localized label.
        /// </summary>
        public override string ToString() => Text;
    }
}
