/*
 * A WPF user control for editing the current tenant's company profile: address and contact data,
 * banking and VAT defaults, where the recipient address sits, the PDF accent colour and an
 * embedded logo. RefreshData copies the stored profile into the controls, and the logo and accent
 * colour are then held in fields until the next load. Save_Click reads every control back,
 * normalizes and validates the values, saves them, and writes the normalized values back into the
 * boxes. After each load, ApplyWriteState locks or unlocks the inputs from CanWrite. Between
 * Loaded and Unloaded the control listens to its host window's SizeChanged, so its scroll viewer
 * scrolls only while the window is below a size threshold.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Licensing;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class CompanyView : UserControl, IRefreshableView
{
    /// <summary>
    /// If the host window is narrower than 1024 or lower than 764, both scroll bars become Auto; at
    /// or above both sizes, scrolling is disabled.
    /// </summary>
    private const double ResponsiveScrollWidthThreshold = 1024;
    private const double ResponsiveScrollHeightThreshold = 764;
    /// <summary>
    /// Inclusive range for payment terms in days, used both to clamp loaded values and to reject
    /// typed ones.
    /// </summary>
    private const int MinimumPaymentTermsDays = 0;
    private const int MaximumPaymentTermsDays = 365;
    private readonly AppServices _services;
    /// <summary>
    /// Base64 logo data as currently edited, not yet saved; null means no logo. Save_Click stores
    /// it together with _logoMimeType.
    /// </summary>
    private string? _logoBase64;
    private string? _logoMimeType;
    /// <summary>
    /// Window whose SizeChanged this control is subscribed to, kept so the handler can be detached
    /// on unload or when the control moves to another window.
    /// </summary>
    private Window? _responsiveHostWindow;
    /// <summary>
    /// Bound to PdfColorBox: six presets plus at most one custom entry, kept in sync by
    /// SetPdfAccentColor.
    /// </summary>
    private readonly ObservableCollection<PdfColorChoice> _pdfColorChoices = [];
    /// <summary>
    /// Normalized hex colour shown in the preview; Save_Click stores this value, not the combo
    /// selection.
    /// </summary>
    private string _companyPdfAccentColor = "#1565C0";

    public CompanyView(AppServices services)
    {
        InitializeComponent();
        _services = services;
        // The source is bound before RebuildPdfColorChoices fills it, so the presets and the
        // default blue selection appear in the combo.
        PdfColorBox.ItemsSource = _pdfColorChoices;
        AddressRightRadio.IsChecked = true;
        ApplyTextResources();
        RebuildPdfColorChoices();
        SetPdfAccentColor("#1565C0", updateSelection: true);
        // There may be no tenant yet, so the inputs stay locked until RefreshData runs.
        ApplyWriteState();
        Loaded += CompanyView_Loaded;
        Unloaded += CompanyView_Unloaded;
    }

    private void CompanyView_Loaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Loaded can fire again when the view is shown again; the handler is re-subscribed only
        // when the host window actually changed, so it is never attached twice.
        if (!ReferenceEquals(_responsiveHostWindow, window))
        {
            if (_responsiveHostWindow is not null)
            {
                _responsiveHostWindow.SizeChanged -= ResponsiveHostWindow_SizeChanged;
            }

            _responsiveHostWindow = window;
            if (_responsiveHostWindow is not null)
            {
                _responsiveHostWindow.SizeChanged += ResponsiveHostWindow_SizeChanged;
            }
        }

        // Sets the initial state right away, because SizeChanged only reports later resizes.
        UpdateResponsiveScrolling();
    }

    private void CompanyView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_responsiveHostWindow is not null)
        {
            _responsiveHostWindow.SizeChanged -= ResponsiveHostWindow_SizeChanged;
        }

        // Cleared so that the next Loaded sees a different window and subscribes again.
        _responsiveHostWindow = null;
    }

    private void ResponsiveHostWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateResponsiveScrolling();

    private void UpdateResponsiveScrolling()
    {
        var window = _responsiveHostWindow ?? Window.GetWindow(this);
        // A missing window counts as small, so scrolling stays available. Example: a 1280×720
        // window has a height of 720, which is below 764, so both bars become Auto.
        var requiresScrolling = window is null
                                || window.ActualWidth < ResponsiveScrollWidthThreshold
                                || window.ActualHeight < ResponsiveScrollHeightThreshold;
        var visibility = requiresScrolling ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

        CompanyScrollViewer.HorizontalScrollBarVisibility = visibility;
        CompanyScrollViewer.VerticalScrollBarVisibility = visibility;
    }

    /// <summary>
    /// Text resources and the colour list are rebuilt on every refresh, so a language change is
    /// picked up. Without a tenant, the method only locks the controls and leaves the field
    /// contents as they were.
    /// </summary>
    public void RefreshData()
    {
        ApplyTextResources();
        RebuildPdfColorChoices();

        if (!_services.HasTenant)
        {
            ApplyWriteState();
            return;
        }

        var company = _services.Company.Get();
        CompanyNameBox.Text = company.CompanyName;
        ContactBox.Text = company.ContactPerson;
        StreetBox.Text = company.Street;
        HouseNoBox.Text = company.HouseNo;
        PostalCodeBox.Text = company.PostalCode;
        CityBox.Text = company.City;
        CountryBox.Text = company.CountryCode;
        VatNumberBox.Text = company.VatNumber ?? "";
        EnterpriseIdBox.Text = company.EnterpriseId ?? "";
        WebsiteBox.Text = company.Website ?? "";
        PhoneBox.Text = company.Phone ?? "";
        EmailBox.Text = company.Email ?? "";
        IbanBox.Text = company.Iban;
        QrIbanBox.Text = company.QrIban ?? "";
        // A stored value outside 0–365 is shown clamped (400 appears as 365); the stored value
        // changes only if the user saves.
        PaymentTermsBox.Text = Math.Clamp(company.PaymentTermsDays, MinimumPaymentTermsDays, MaximumPaymentTermsDays)
            .ToString(UiText.Culture);
        VatLiableCheck.IsChecked = company.IsVatLiable;
        // The rate is clamped to 0–100 and shown with two decimals in the UI culture, e.g. 8.1
        // becomes 8.10 with that culture's separator.
        VatRateBox.Text = Math.Clamp(company.DefaultVatRate, MinimumVatRate, MaximumVatRate)
            .ToString("0.00", UiText.Culture);
        IncludeTermsOnQuotesCheck.IsChecked = _services.QuoteTerms.Get().IncludeInQuotePdf;
        // An undefined stored enum value falls back to Right, so exactly one radio button ends up
        // checked.
        var addressPosition = Enum.IsDefined(company.RecipientAddressPosition)
            ? company.RecipientAddressPosition
            : RecipientAddressPosition.Right;
        AddressLeftRadio.IsChecked = addressPosition == RecipientAddressPosition.Left;
        AddressRightRadio.IsChecked = addressPosition == RecipientAddressPosition.Right;
        SetPdfAccentColor(company.PdfAccentColor, updateSelection: true);
        // Replaces any unsaved logo pick or removal with the stored logo.
        _logoBase64 = company.LogoBase64;
        _logoMimeType = company.LogoMimeType;
        UpdateLogoPreview();
        ApplyWriteState();
    }

    /// <summary>
    /// Starts from a fresh Company.Get copy, so properties this view does not edit keep their
    /// stored values. An exception at any step goes to the catch block; steps that fail before
    /// Company.Save leave the stored profile unchanged.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var owner = GetOwner();
        try
        {
            _services.ConnectionFactory.EnsureWritable();
            var company = _services.Company.Get();
            // The old VAT values are captured before being overwritten, so the final message can
            // say whether they changed.
            var previousIsVatLiable = company.IsVatLiable;
            var previousDefaultVatRate = company.DefaultVatRate;
            // The trimmed name goes through the license policy, which may return a different name;
            // the result is shown in the box after saving.
            company.CompanyName = LicenseCompanyNamePolicy.EnforceForSave(CompanyNameBox.Text.Trim());
            company.ContactPerson = ContactBox.Text.Trim();
            company.Street = StreetBox.Text.Trim();
            company.HouseNo = HouseNoBox.Text.Trim();
            company.PostalCode = PostalCodeBox.Text.Trim();
            company.City = CityBox.Text.Trim();
            // A blank country defaults to "CH"; otherwise the text is trimmed and uppercased, e.g.
            // " de " becomes "DE".
            company.CountryCode = string.IsNullOrWhiteSpace(CountryBox.Text) ? "CH" : CountryBox.Text.Trim().ToUpperInvariant();
            company.VatNumber = NullIfBlank(VatNumberBox.Text);
            company.EnterpriseId = NullIfBlank(EnterpriseIdBox.Text);
            company.Website = NullIfBlank(WebsiteBox.Text);
            company.Phone = NullIfBlank(PhoneBox.Text);
            company.Email = NullIfBlank(EmailBox.Text);
            company.LogoBase64 = _logoBase64;
            company.LogoMimeType = _logoMimeType;
            company.Iban = SwissQrBillInputValidator.NormalizeIban(IbanBox.Text);
            // The QR-IBAN is normalized first and becomes null if nothing is left.
            company.QrIban = NullIfBlank(SwissQrBillInputValidator.NormalizeIban(QrIbanBox.Text));
            // Both parsers throw InvalidOperationException with a range message, which the catch
            // block shows to the user.
            company.PaymentTermsDays = ParsePaymentTerms(PaymentTermsBox.Text);
            company.IsVatLiable = VatLiableCheck.IsChecked == true;
            company.DefaultVatRate = ParseVatRate(VatRateBox.Text);
            company.RecipientAddressPosition = AddressLeftRadio.IsChecked == true
                ? RecipientAddressPosition.Left
                : RecipientAddressPosition.Right;
            company.PdfAccentColor = PdfThemeColor.NormalizeOrDefault(_companyPdfAccentColor);
            // Validation runs on the fully filled object before Save, so a profile that fails
            // validation is not written.
            SwissQrBillInputValidator.ValidateCompanyProfile(company);
            _services.Company.Save(company);
            // The quote-terms flag is stored separately, only after the profile save has returned.
            _services.QuoteTerms.SetIncludeInQuotePdf(IncludeTermsOnQuotesCheck.IsChecked == true);
            TenantLicenseRegistryService.RefreshCurrentTenantCompanyName(_services.ConnectionFactory, _services.Tenant.CurrentTenantId);
            // Normalized values are written back to the boxes: the name after the license policy,
            // the IBANs in FormatIban layout, and the rate with two decimals.
            CompanyNameBox.Text = company.CompanyName;
            CountryBox.Text = company.CountryCode;
            IbanBox.Text = SwissQrBillInputValidator.FormatIban(company.Iban);
            QrIbanBox.Text = string.IsNullOrWhiteSpace(company.QrIban) ? "" : SwissQrBillInputValidator.FormatIban(company.QrIban);
            PaymentTermsBox.Text = company.PaymentTermsDays.ToString(UiText.Culture);
            VatRateBox.Text = company.DefaultVatRate.ToString("0.00", UiText.Culture);
            SetPdfAccentColor(company.PdfAccentColor, updateSelection: true);
            // A change to either the VAT flag or the default rate selects the longer note.
            var message = previousIsVatLiable != company.IsVatLiable ||
                          previousDefaultVatRate != company.DefaultVatRate
                ? UiText.T("CompanySavedVatDefaultNote")
                : UiText.T("CompanySaved");
            ThemeMessageBox.Show(owner, message, UiText.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            AppLog.Error(exception);
            // The exception text itself is what the user sees, so parser and validator messages
            // appear directly in the dialog.
            ThemeMessageBox.Show(owner, exception.Message, UiText.T("CompanyValidateTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ChooseLogo_Click(object sender, RoutedEventArgs e)
    {
        var owner = GetOwner();
        try
        {
            // Checked before the file dialog opens; a failure is reported through the catch block.
            _services.ConnectionFactory.EnsureWritable();
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = UiText.T("LogoChooseTitle"),
                Filter = UiText.T("LogoFileFilter"),
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }

            // The file is loaded and normalized, then the user crops it. Cancelling or an empty
            // crop keeps the current logo.
            var normalized = CompanyLogoImageProcessor.LoadNormalized(dialog.FileName);
            var crop = new LogoCropWindow(normalized, Path.GetFileName(dialog.FileName))
            {
                Owner = owner
            };
            if (crop.ShowDialog() != true ||
                crop.CroppedPngBytes is not { Length: > 0 } bytes)
            {
                return;
            }

            // The cropped result is PNG bytes, so the MIME type is fixed. Only the fields change
            // here; the logo is persisted by Save_Click.
            _logoMimeType = "image/png";
            _logoBase64 = Convert.ToBase64String(bytes);
            UpdateLogoPreview();
        }
        catch (Exception exception)
        {
            AppLog.Error(exception);
            ThemeMessageBox.Show(owner, exception.Message, UiText.T("LogoChooseTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RemoveLogo_Click(object sender, RoutedEventArgs e)
    {
        var owner = GetOwner();
        try
        {
            _services.ConnectionFactory.EnsureWritable();
            // With no logo there is nothing to remove, so the method returns without asking.
            if (string.IsNullOrWhiteSpace(_logoBase64))
            {
                return;
            }

            if (ThemeMessageBox.Show(owner, UiText.T("LogoRemoveConfirm"), UiText.T("AppTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Only the fields are cleared: the stored logo is removed on the next Save, and
            // RefreshData before that brings it back.
            _logoBase64 = null;
            _logoMimeType = null;
            UpdateLogoPreview();
        }
        catch (Exception exception)
        {
            AppLog.Error(exception);
            ThemeMessageBox.Show(owner, exception.Message, UiText.T("LogoChooseTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateLogoPreview()
    {
        // The add button depends on whether an image was decoded, the remove button on whether the
        // data is non-blank; if DecodeBase64 yields null for non-blank data, both buttons show.
        LogoImage.Source = CompanyLogoImageProcessor.DecodeBase64(_logoBase64);
        var hasLogo = !string.IsNullOrWhiteSpace(_logoBase64);
        LogoAddButton.Visibility = LogoImage.Source is null
            ? Visibility.Visible
            : Visibility.Collapsed;
        RemoveLogoButton.Visibility = hasLogo ? Visibility.Visible : Visibility.Collapsed;
        // Remove also needs write access, the same condition ApplyWriteState uses.
        RemoveLogoButton.IsEnabled = hasLogo && CanWrite;
    }

    private void AddressRadio_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter checks a focused, enabled address radio button and consumes the key; disabled
        // radios ignore it.
        if (e.Key != Key.Enter ||
            sender is not RadioButton { IsEnabled: true } radio)
        {
            return;
        }

        radio.IsChecked = true;
        e.Handled = true;
    }

    private void VatLiableCheck_Changed(object sender, RoutedEventArgs e) => UpdateVatRateEnabledState();

    private void VatInfo_Click(object sender, RoutedEventArgs e)
    {
        ThemeMessageBox.Show(
            GetOwner(),
            UiText.T("InfoCompanyVatText"),
            UiText.T("InfoCompanyVatTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void PdfColorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing an entry only updates the colour and preview; passing updateSelection false
        // avoids changing the list and selection from inside SelectionChanged.
        if (PdfColorBox.SelectedItem is PdfColorChoice choice)
        {
            SetPdfAccentColor(choice.HexColor, updateSelection: false);
        }
    }

    private void CustomPdfColor_Click(object sender, RoutedEventArgs e)
    {
        var owner = GetOwner();
        var window = new PdfColorWindow(_companyPdfAccentColor)
        {
            Owner = owner
        };
        // Only a confirmed dialog applies its colour, which SetPdfAccentColor then normalizes.
        if (window.ShowDialog() == true)
        {
            SetPdfAccentColor(window.SelectedColor, updateSelection: true);
        }
    }

    /// <summary>
    /// Normalizes the colour, stores it and repaints the preview, then optionally syncs the combo.
    /// Example: "#123456" matches no preset, so a custom entry labelled with that hex is added and
    /// selected; choosing "#0F766E" afterwards selects Petrol and removes that custom entry.
    /// </summary>
    private void SetPdfAccentColor(string color, bool updateSelection = true)
    {
        var normalized = PdfThemeColor.NormalizeOrDefault(color);
        _companyPdfAccentColor = normalized;
        // ConvertFromString throws if the normalized string is not a colour WPF can parse.
        PdfColorPreview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(normalized));
        if (!updateSelection)
        {
            return;
        }

        // The hex comparison ignores case, so "#1565c0" selects the Blue preset.
        var matching = _pdfColorChoices.FirstOrDefault(choice =>
            string.Equals(choice.HexColor, normalized, StringComparison.OrdinalIgnoreCase));
        foreach (var obsolete in _pdfColorChoices.Where(choice => choice.IsCustom && !ReferenceEquals(choice, matching)).ToList())
        {
            _pdfColorChoices.Remove(obsolete);
        }

        if (matching is null)
        {
            matching = new PdfColorChoice(
                UiText.T("PdfColorCustom") + " (" + normalized + ")",
                normalized,
                IsCustom: true);
            _pdfColorChoices.Add(matching);
        }

        PdfColorBox.SelectedItem = matching;
    }

    private void RebuildPdfColorChoices()
    {
        // The current colour is captured before Clear so that, after rebuilding with freshly
        // localized labels, it is selected again or re-added as a custom entry.
        var current = _companyPdfAccentColor;
        _pdfColorChoices.Clear();
        _pdfColorChoices.Add(new PdfColorChoice(UiText.T("PdfColorBlue"), "#1565C0"));
        _pdfColorChoices.Add(new PdfColorChoice(UiText.T("PdfColorPetrol"), "#0F766E"));
        _pdfColorChoices.Add(new PdfColorChoice(UiText.T("PdfColorGreen"), "#15803D"));
        _pdfColorChoices.Add(new PdfColorChoice(UiText.T("PdfColorBordeaux"), "#B91C1C"));
        _pdfColorChoices.Add(new PdfColorChoice(UiText.T("PdfColorViolet"), "#6D28D9"));
        _pdfColorChoices.Add(new PdfColorChoice(UiText.T("PdfColorGraphite"), "#475569"));
        SetPdfAccentColor(current, updateSelection: true);
    }

    /// <summary>
    /// Text boxes are made read-only rather than disabled, while the other inputs are disabled. The
    /// company name is also locked under a standard license even when writing is allowed.
    /// </summary>
    private void ApplyWriteState()
    {
        var enabled = CanWrite;
        SaveButton.IsEnabled = enabled;
        foreach (var box in EditableTextBoxes())
        {
            box.IsReadOnly = !enabled;
        }

        CompanyNameBox.IsReadOnly = !enabled || LicenseCompanyNamePolicy.IsCurrentStandardLicense();
        VatLiableCheck.IsEnabled = enabled;
        IncludeTermsOnQuotesCheck.IsEnabled = enabled;
        AddressLeftRadio.IsEnabled = enabled;
        AddressRightRadio.IsEnabled = enabled;
        PdfColorBox.IsEnabled = enabled;
        CustomPdfColorButton.IsEnabled = enabled;
        LogoAddButton.IsEnabled = enabled;
        ChooseLogoButton.IsEnabled = enabled;
        RemoveLogoButton.IsEnabled = enabled && !string.IsNullOrWhiteSpace(_logoBase64);
        // Runs last so that VatRateBox combines write access with the current checkbox state.
        UpdateVatRateEnabledState();
    }

    private void UpdateVatRateEnabledState()
    {
        VatRateBox.IsEnabled = CanWrite && VatLiableCheck.IsChecked == true;
    }

    /// <summary>
    /// These boxes switch read-only together; ApplyWriteState then sets CompanyNameBox again after
    /// the loop.
    /// </summary>
    private IEnumerable<TextBox> EditableTextBoxes()
    {
        yield return CompanyNameBox;
        yield return ContactBox;
        yield return StreetBox;
        yield return HouseNoBox;
        yield return PostalCodeBox;
        yield return CityBox;
        yield return CountryBox;
        yield return VatNumberBox;
        yield return EnterpriseIdBox;
        yield return WebsiteBox;
        yield return PhoneBox;
        yield return EmailBox;
        yield return IbanBox;
        yield return QrIbanBox;
        yield return PaymentTermsBox;
        yield return VatRateBox;
    }

    private void ApplyTextResources()
    {
        PageTitle.Text = UiText.T("TabCompany");
        PageSubtitle.Text = UiText.T("WorkspaceCompanySubtitle");
        SaveButtonText.Text = UiText.T("CompanySave");
        SaveButton.ToolTip = UiText.T("TipCompanySave");
        CompanyIdentityHeading.Text = UiText.T("CompanyIdentitySection");
        CompanyNameLabel.Text = UiText.T("CompanyName");
        ContactLabel.Text = UiText.T("ContactPerson");
        StreetLabel.Text = UiText.T("Street");
        HouseNoLabel.Text = UiText.T("HouseNo");
        PostalCodeLabel.Text = UiText.T("PostalCode");
        CityLabel.Text = UiText.T("City");
        CountryLabel.Text = UiText.T("Country");
        VatNumberLabel.Text = UiText.T("VatOptional");
        EnterpriseIdLabel.Text = UiText.T("EnterpriseId");
        CompanyContactHeading.Text = UiText.T("CompanyContactSection");
        WebsiteLabel.Text = UiText.T("Website");
        PhoneLabel.Text = UiText.T("Phone");
        EmailLabel.Text = UiText.T("Email");
        LogoHeading.Text = UiText.T("LogoEmbedded");
        LogoAddButtonText.Text = UiText.T("LogoAdd");
        ChooseLogoButtonText.Text = UiText.T("LogoChoose");
        RemoveLogoButtonText.Text = UiText.T("LogoRemove");
        LogoAddButton.ToolTip = UiText.T("TipCompanyLogo");
        ChooseLogoButton.ToolTip = UiText.T("TipCompanyLogo");
        RemoveLogoButton.ToolTip = UiText.T("TipCompanyLogoRemove");
        PaymentTaxHeading.Text = UiText.T("CompanyPaymentTaxSection");
        IbanLabel.Text = UiText.T("IbanRequired");
        QrIbanLabel.Text = UiText.T("QrIbanOptional");
        PaymentTermsLabel.Text = UiText.T("PaymentTermsDays");
        VatRateLabel.Text = UiText.T("DefaultVatRate");
        VatLiableLabel.Text = UiText.T("IsVatLiable");
        // The checkbox has no content of its own; its caption comes from VatLiableLabel.
        VatLiableCheck.Content = null;
        VatInfoButton.ToolTip = UiText.T("InfoCompanyVatTitle");
        DocumentLayoutHeading.Text = UiText.T("CompanyDocumentLayoutSection");
        AddressPositionLabel.Text = UiText.T("RecipientAddressPosition");
        AddressLeftCaption.Text = UiText.RecipientAddressPositionLabel(RecipientAddressPosition.Left);
        AddressRightCaption.Text = UiText.RecipientAddressPositionLabel(RecipientAddressPosition.Right);
        AddressLeftRadio.ToolTip = UiText.T("TipRecipientAddressPosition");
        AddressRightRadio.ToolTip = UiText.T("TipRecipientAddressPosition");
        PdfColorLabel.Text = UiText.T("CompanyPdfColor");
        PdfColorLabel.ToolTip = UiText.T("TipPdfColor");
        PdfColorPreview.ToolTip = UiText.T("TipPdfColor");
        PdfColorBox.ToolTip = UiText.T("TipPdfColor");
        CustomPdfColorButtonText.Text = UiText.T("PdfColorCustom");
        CustomPdfColorButton.ToolTip = UiText.T("TipPdfColor");
        IncludeTermsOnQuotesText.Text = UiText.T("TermsIncludeInQuotePdf");
    }

    private void Integer_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects typed input containing any non-digit; ParsePaymentTerms still checks the final
        // text on save.
        e.Handled = e.Text.Any(static c => !char.IsDigit(c));
    }

    private void Decimal_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Allows both '.' and ',' without limiting how many are typed, so malformed numbers are
        // left for ParseVatRate to reject.
        e.Handled = e.Text.Any(static c => !char.IsDigit(c) && c != '.' && c != ',');
    }

    /// <summary>
    /// Example: "30" returns 30, while "400" or an empty box throws "&lt;label&gt;: 0–365.".
    /// </summary>
    private static int ParsePaymentTerms(string value)
    {
        if (!int.TryParse(value, NumberStyles.Integer, UiText.Culture, out var days) ||
            days is < MinimumPaymentTermsDays or > MaximumPaymentTermsDays)
        {
            throw new InvalidOperationException(
                $"{UiText.T("PaymentTermsDays")}: {MinimumPaymentTermsDays}–{MaximumPaymentTermsDays}.");
        }

        return days;
    }

    private const decimal MinimumVatRate = 0m;
    private const decimal MaximumVatRate = 100m;

    /// <summary>
    /// The range is checked on the unrounded value, which is then rounded to two decimals away from
    /// zero, e.g. 7.745 becomes 7.75.
    /// </summary>
    private static decimal ParseVatRate(string value)
    {
        if (!SwissNumberParser.TryParse(value, UiText.Culture, out var rate) ||
            rate is < MinimumVatRate or > MaximumVatRate)
        {
            throw new InvalidOperationException(
                $"{UiText.T("DefaultVatRate")}: {MinimumVatRate.ToString("0", UiText.Culture)}–{MaximumVatRate.ToString("0", UiText.Culture)}.");
        }

        return decimal.Round(rate, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Uses the hosting window first, then the application's main window, and throws if neither
    /// exists.
    /// </summary>
    private Window GetOwner() =>
        Window.GetWindow(this) ??
        System.Windows.Application.Current?.MainWindow ??
        throw new InvalidOperationException(UiText.T("OwnerWindowUnavailable"));

    /// <summary>
    /// Writing requires a tenant and services that are not read-only.
    /// </summary>
    private bool CanWrite => _services.HasTenant && !_services.IsReadOnly;

    /// <summary>
    /// Blank text becomes null; any other text is trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// ToString returns Label, which is the text the combo shows. IsCustom marks the entries that
    /// SetPdfAccentColor adds and removes.
    /// </summary>
    private sealed record PdfColorChoice(string Label, string HexColor, bool IsCustom = false)
    {
        public override string ToString() => Label;
    }
}
