/*
 * A dialog that edits a Product in place and collects its French, Italian and English
 * translations. The constructor copies the product and cloned translations into the controls.
 * Rich-text descriptions live in fields, and the description boxes only show plain-text previews
 * of them. Save checks the required fields, SKU uniqueness through the injected callback and the
 * numeric ranges. Only after every check passes does it write back to the product, rebuild
 * Translations and set DialogResult. The Translate button runs the assistant service
 * asynchronously, and one cancellation source is cancelled on Closing and disposed on Closed.
 */
using System.Windows;
using System.Windows.Controls;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class ProductEditWindow : Window
{
    private readonly Product _product;
    private readonly Func<string, int?, bool> _skuExists;
    private readonly CancellationTokenSource _assistantCancellation = new();
    /// <summary>
    /// Rich-text translation descriptions keyed by language. LoadTranslation fills it, the editors
    /// and the assistant update it, and AddTranslation reads it at save time.
    /// </summary>
    private readonly Dictionary<CustomerLanguage, string> _translationDescriptions = new();
    /// <summary>
    /// German description kept as rich text; DescriptionPreviewBox shows only its plain-text form,
    /// so this field is the value that gets saved.
    /// </summary>
    private string _descriptionDe;

    public ProductEditWindow(Product product, IEnumerable<ProductTranslation>? translations, Func<string, int?, bool> skuExists)
    {
        InitializeComponent();
        UnsavedChangesGuard.Attach(this);
        _product = product;
        _skuExists = skuExists;
        // Cloned so that edits never touch the caller's translation objects; if the dialog is
        // cancelled, the caller's list is left as it was.
        Translations = translations?.Select(CloneTranslation).ToList() ?? [];
        _descriptionDe = product.DescriptionDe ?? string.Empty;
        ApplyLocalizedText();
        DiscountModeBox.ItemsSource = new[]
        {
            new DiscountOption(DiscountType.Percent, UiText.T("DiscountTypePercent")),
            new DiscountOption(DiscountType.Amount, UiText.T("DiscountTypeAmount"))
        };
        SkuBox.Text = product.Sku;
        NameBox.Text = product.NameDe;
        UnitBox.Text = product.Unit;
        PriceBox.Text = product.UnitPrice.ToString("0.00", UiText.Culture);
        VatBox.Text = product.VatRate.ToString("0.##", UiText.Culture);
        // First requires the product's DiscountMode to be one of the two options listed above.
        DiscountModeBox.SelectedItem = ((IEnumerable<DiscountOption>)DiscountModeBox.ItemsSource).First(x => x.Value == product.DiscountMode);
        DiscountValueBox.Text = product.DiscountValue.ToString("0.##", UiText.Culture);
        DiscountFromBox.Text = product.DiscountFromQuantity.ToString("0.##", UiText.Culture);
        PercentBasedCheck.IsChecked = product.IsPercentBased;
        ActiveCheck.IsChecked = product.IsActive;
        LoadTranslation(CustomerLanguage.FR, FrNameBox);
        LoadTranslation(CustomerLanguage.IT, ItNameBox);
        LoadTranslation(CustomerLanguage.EN, EnNameBox);
        RefreshDescriptionPreviews();
        UpdateDiscountLimitHint();
        Loaded += (_, _) =>
        {
            SkuBox.Focus();
            SkuBox.SelectAll();
            UpdateAssistantAvailability();
        };
        Activated += (_, _) => UpdateAssistantAvailability();
        // Closing is raised before Closed, so cancellation always happens before disposal.
        Closed += (_, _) => _assistantCancellation.Dispose();
        // Cancelling here makes a pending translation end through OperationCanceledException
        // instead of writing into a closing window.
        Closing += (_, _) => _assistantCancellation.Cancel();
    }

    public Product Product => _product;
    public List<ProductTranslation> Translations { get; private set; }

    private void ApplyLocalizedText()
    {
        // An Id of 0 marks a product that has not been stored yet; Save_Click uses the same test.
        Title = UiText.T(_product.Id == 0 ? "ProductCreate" : "ProductEdit");
        StandardTab.Header = UiText.T("StandardGerman");
        TranslationsTab.Header = UiText.T("Translations");
        MainHeading.Text = Title;
        TranslationsHeading.Text = UiText.T("Translations");
        SkuLabel.Text = UiText.T("SkuRequired");
        NameLabel.Text = UiText.T("NameDeRequired");
        DescriptionLabel.Text = UiText.T("DescriptionDe");
        UnitLabel.Text = UiText.T("Unit");
        PriceLabel.Text = UiText.T("Price");
        VatLabel.Text = UiText.T("VatPercent");
        DiscountFromLabel.Text = UiText.T("DiscountFromQuantity");
        DiscountTypeLabel.Text = UiText.T("DiscountType");
        DiscountValueLabel.Text = UiText.T("DiscountValue");
        PercentBasedCheck.Content = UiText.T("PriceInPercent");
        ActiveCheck.Content = UiText.T("Active");
        LanguageHeader.Text = UiText.T("Language");
        TranslationNameHeader.Text = UiText.T("Name");
        TranslationDescriptionHeader.Text = UiText.T("Description");
        EditDescriptionButton.Content = UiText.T("EditRichText");
        TranslateButton.Content = UiText.T("WpfTranslate");
        TranslateButton.ToolTip = UiText.T("AssistantTranslateTooltip");
        SaveButton.Content = UiText.T("Save");
        CancelButton.Content = UiText.T("Cancel");
    }

    private void LoadTranslation(CustomerLanguage language, TextBox nameBox)
    {
        var translation = Translations.FirstOrDefault(t => t.Language == language);
        nameBox.Text = translation?.Name ?? string.Empty;
        // A missing translation is stored as an empty string, so lookups and previews never see
        // null.
        _translationDescriptions[language] = translation?.Description ?? string.Empty;
    }

    private void RefreshDescriptionPreviews()
    {
        DescriptionPreviewBox.Text = RichTextContent.ToPlainText(_descriptionDe);
        FrDescriptionBox.Text = RichTextContent.ToPlainText(GetTranslationDescription(CustomerLanguage.FR));
        ItDescriptionBox.Text = RichTextContent.ToPlainText(GetTranslationDescription(CustomerLanguage.IT));
        EnDescriptionBox.Text = RichTextContent.ToPlainText(GetTranslationDescription(CustomerLanguage.EN));
    }

    private string GetTranslationDescription(CustomerLanguage language)
        => _translationDescriptions.TryGetValue(language, out var value) ? value : string.Empty;

    private void EditDescription_Click(object sender, RoutedEventArgs e)
    {
        // If TryEdit returns false, the stored description and the previews stay unchanged.
        if (!RichTextEditorWindow.TryEdit(this, _descriptionDe, CustomerLanguage.DE, out var updated)) return;
        _descriptionDe = updated;
        RefreshDescriptionPreviews();
    }

    private void EditTranslationDescription_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a string that parses as a CustomerLanguage, such as "FR"; any
        // other sender or tag is ignored.
        if (sender is not Button { Tag: string tag } || !Enum.TryParse(tag, out CustomerLanguage language)) return;
        var current = GetTranslationDescription(language);
        if (!RichTextEditorWindow.TryEdit(this, current, language, out var updated)) return;
        _translationDescriptions[language] = updated;
        RefreshDescriptionPreviews();
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        // The feature guard runs first; if it reports not ready, nothing in the dialog changes.
        if (!await AssistantFeatureGuard.EnsureReadyAsync(this, Title, _assistantCancellation.Token)) return;
        var sourceName = NameBox.Text.Trim();
        var sourceDescription = _descriptionDe;
        // Translation needs a German name or a description whose plain text is not blank.
        if (string.IsNullOrWhiteSpace(sourceName) && string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(sourceDescription)))
        {
            WindowHelpers.Info(this, UiText.T("AssistantTranslationNoText"), Title);
            return;
        }

        // Disables Translate, the German description editor and Save, so the product cannot be
        // saved while results are still arriving.
        SetTranslationBusy(true);
        try
        {
            // The Progress instance is created on the UI thread, so the callback can set the bar
            // directly; a reported 120 is shown as 100, and -5 as 0.
            var progress = new Progress<int>(value => TranslationProgress.Value = Math.Clamp(value, 0, 100));
            var service = new ProductTranslationAssistantService();
            var result = await service.TranslateAsync(sourceName, sourceDescription, progress, _assistantCancellation.Token);
            foreach (var translation in result)
            {
                // Languages other than FR, IT and EN set no name box, but their description is
                // still stored below.
                switch (translation.Language)
                {
                    case CustomerLanguage.FR:
                        FrNameBox.Text = translation.Name;
                        break;
                    case CustomerLanguage.IT:
                        ItNameBox.Text = translation.Name;
                        break;
                    case CustomerLanguage.EN:
                        EnNameBox.Text = translation.Name;
                        break;
                }

                _translationDescriptions[translation.Language] = translation.Description;
            }

            RefreshDescriptionPreviews();
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from closing the window, so it ends quietly without a message.
            return;
        }
        catch (Exception ex)
        {
            AppLog.Error("Product translation from WPF product editor failed.", ex);
            WindowHelpers.Warning(this, UiText.T("AssistantTextActionFailed"), Title);
            return;
        }
        finally
        {
            // After the await the window may already be closed; the busy state is reset only while
            // it is still loaded.
            if (IsLoaded)
                SetTranslationBusy(false);
        }
    }

    private void SetTranslationBusy(bool busy)
    {
        TranslationProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (!busy)
            TranslationProgress.Value = 0;
        TranslateButton.IsEnabled = !busy;
        EditDescriptionButton.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
    }

    private void UpdateAssistantAvailability()
    {
        TranslateButton.Visibility = Visibility.Visible;
    }

    private void DiscountMode_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDiscountLimitHint();

    private void DiscountValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!TryParseDecimal(DiscountValueBox.Text, out var parsed))
            return;
        // Percent caps at 100 and Amount at 1,000,000; for example, 150 in Percent mode becomes
        // 100. Unparseable text is left for Save to report.
        var maximum = SelectedDiscountType() == DiscountType.Percent ? 100m : 1000000m;
        parsed = Math.Clamp(parsed, 0m, maximum);
        DiscountValueBox.Text = parsed.ToString("0.##", UiText.Culture);
    }

    private void UpdateDiscountLimitHint()
    {
        // Returns without effect while DiscountValueBox has not been set yet.
        if (DiscountValueBox is null) return;
        DiscountValueBox.ToolTip = SelectedDiscountType() == DiscountType.Percent
            ? "0–100 " + UiText.T("DiscountTypePercent")
            : "0–1'000'000 " + UiText.T("DiscountTypeAmount");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var sku = SkuBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(NameBox.Text))
        {
            // Focus goes to the SKU box if the SKU is blank, otherwise to the name box.
            ShowValidation(UiText.T("SkuAndNameRequired"), string.IsNullOrWhiteSpace(sku) ? SkuBox : NameBox, selectAll: true);
            return;
        }

        // Passes null for a new product and the product's own Id otherwise.
        if (_skuExists(sku, _product.Id == 0 ? null : _product.Id))
        {
            ShowValidation(AppText.Format("ProductSkuAlreadyExists", sku), SkuBox, selectAll: true);
            return;
        }

        decimal unitPrice;
        decimal vatRate;
        decimal discountFromQuantity;
        decimal discountValue;
        // ParseBoundedDecimal throws on unparseable or out-of-range input, and only the first
        // failure is shown. No product field has been written yet, so a failed save leaves the
        // product untouched.
        try
        {
            unitPrice = ParseBoundedDecimal(PriceBox.Text, UiText.T("Price"), 0m, 1000000m);
            vatRate = ParseBoundedDecimal(VatBox.Text, UiText.T("VatPercent"), 0m, 100m);
            discountFromQuantity = ParseBoundedDecimal(DiscountFromBox.Text, UiText.T("DiscountFromQuantity"), 0m, 1000000m);
            // Uses the same limits as DiscountValueBox_LostFocus, so a value clamped there always
            // passes here.
            var discountMax = SelectedDiscountType() == DiscountType.Percent ? 100m : 1000000m;
            discountValue = ParseBoundedDecimal(DiscountValueBox.Text, UiText.T("DiscountValue"), 0m, discountMax);
        }
        catch (Exception ex)
        {
            WindowHelpers.Warning(this, ex.Message, UiText.T("Validation"));
            return;
        }

        _product.Sku = sku;
        _product.NameDe = NameBox.Text.Trim();
        _product.DescriptionDe = _descriptionDe;
        // A blank unit is replaced by the localized default unit text.
        _product.Unit = string.IsNullOrWhiteSpace(UnitBox.Text) ? UiText.T("DefaultUnitPiece") : UnitBox.Text.Trim();
        _product.UnitPrice = unitPrice;
        _product.VatRate = vatRate;
        _product.DiscountFromQuantity = discountFromQuantity;
        _product.DiscountMode = SelectedDiscountType();
        // Only the field matching the mode keeps the value; for example, Amount with 5 gives
        // DiscountPercent 0 and DiscountAmount 5.
        _product.DiscountPercent = _product.DiscountMode == DiscountType.Percent ? discountValue : 0m;
        _product.DiscountAmount = _product.DiscountMode == DiscountType.Amount ? discountValue : 0m;
        _product.IsPercentBased = PercentBasedCheck.IsChecked == true;
        _product.IsActive = ActiveCheck.IsChecked == true;
        // Translations is replaced only on a successful save.
        Translations = BuildTranslations();
        DialogResult = true;
    }

    /// <summary>
    /// Builds the list in FR, IT, EN order; a language whose name and description are both blank is
    /// left out.
    /// </summary>
    private List<ProductTranslation> BuildTranslations()
    {
        var result = new List<ProductTranslation>();
        AddTranslation(result, CustomerLanguage.FR, FrNameBox.Text);
        AddTranslation(result, CustomerLanguage.IT, ItNameBox.Text);
        AddTranslation(result, CustomerLanguage.EN, EnNameBox.Text);
        return result;
    }

    private void AddTranslation(List<ProductTranslation> result, CustomerLanguage language, string nameValue)
    {
        var name = nameValue.Trim();
        var description = GetTranslationDescription(language);
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(description)) return;
        result.Add(new ProductTranslation
        {
            ProductId = _product.Id,
            Language = language,
            Name = string.IsNullOrWhiteSpace(name) ? _product.NameDe : name,
            Description = description
        });
    }

    private DiscountType SelectedDiscountType()
        => (DiscountModeBox.SelectedItem as DiscountOption)?.Value ?? DiscountType.Percent;

    private static decimal ParseBoundedDecimal(string value, string fieldName, decimal min, decimal max)
    {
        var parsed = WindowHelpers.ParseDecimal(value, fieldName);
        if (parsed < min || parsed > max)
            throw new InvalidOperationException(AppText.Format("ValueRangeValidation", fieldName, min.ToString("N0", UiText.Culture), max.ToString("N2", UiText.Culture)));
        return parsed;
    }

    private static bool TryParseDecimal(string value, out decimal parsed)
        => SwissNumberParser.TryParse(value, UiText.Culture, out parsed);

    private void ShowValidation(string message, TextBox field, bool selectAll = false)
    {
        ThemeMessageBox.Show(this, message, UiText.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
        // Every field checked through this method is on the standard tab, so that tab is brought
        // to the front before focusing.
        ProductTabs.SelectedItem = StandardTab;
        field.Focus();
        if (selectAll)
            field.SelectAll();
    }

    /// <summary>
    /// Copies the four properties into a new instance.
    /// </summary>
    private static ProductTranslation CloneTranslation(ProductTranslation translation) => new()
    {
        ProductId = translation.ProductId,
        Language = translation.Language,
        Name = translation.Name,
        Description = translation.Description
    };

    private sealed record DiscountOption(DiscountType Value, string Text)
    {
        /// <summary>
        /// The combo box displays ToString, so this supplies the localized label.
        /// </summary>
        public override string ToString() => Text;
    }
}
