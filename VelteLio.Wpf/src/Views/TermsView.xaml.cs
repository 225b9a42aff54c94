/*
 * Lets a user view, edit, translate with the AI assistant and export the terms of sale of the
 * current tenant in German, French, Italian and English. The view keeps a working copy of
 * QuoteTerms in memory. RefreshData loads it, and the rich-text editor, the include checkbox or a
 * finished translation change it. Only Save_Click writes it back through the service. Dirty flags
 * and the tenant path the copy came from decide whether a refresh keeps unsaved edits or reloads,
 * and whether a save must be refused because the tenant switched. While a translation runs, a busy
 * flag blocks every other action, and each content change ends in Render or RenderAll, which
 * rebuild the read-only FlowDocument previews.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Verwaltet die mehrsprachigen Verkaufsbedingungen mandantenbezogen.
///
/// Die deutsche Fassung ist die Quelle für übersetzte Kopien. Sie kann im RichText-Editor
/// formatiert werden.
/// </summary>
public partial class TermsView : UserControl, IRefreshableView
{
    private readonly AppServices _services;
    /// <summary>
    /// Source of the token for the running translation; it is disposed of and replaced at each new
    /// start and cancelled by CancelTranslation_Click.
    /// </summary>
    private CancellationTokenSource? _translationCancellation;
    /// <summary>
    /// Working copy that all edits go to; nothing reaches storage until Save_Click succeeds.
    /// </summary>
    private QuoteTerms _terms = new();
    /// <summary>
    /// Tenant path _terms was loaded from, compared case-insensitively with the current tenant to
    /// detect a switch.
    /// </summary>
    private string? _loadedTenantPath;
    private bool _dirty;
    /// <summary>
    /// True only once the user toggled the checkbox; until then refresh and save take
    /// IncludeInQuotePdf from storage instead of from _terms.
    /// </summary>
    private bool _includeSettingDirty;
    /// <summary>
    /// Set while RenderAll writes the checkbox, so the Changed handler does not mistake that for a
    /// user edit.
    /// </summary>
    private bool _suppressSettingEvents;
    /// <summary>
    /// True while a translation runs; every action handler and RefreshData check it.
    /// </summary>
    private bool _busy;

    public TermsView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        ApplyLocalizedText();
        Loaded += TermsView_Loaded;
        Unloaded += TermsView_Unloaded;
    }

    private void TermsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Removing first keeps a repeated Loaded from subscribing the handler twice to the static
        // event.
        ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;
        ThemeManager.ThemeChanged += ThemeManager_ThemeChanged;
        RenderAll();
    }

    private void TermsView_Unloaded(object sender, RoutedEventArgs e)
        => ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;

    private void ThemeManager_ThemeChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(RenderAll);

    /// <summary>
    /// Has three outcomes: no tenant resets everything, the same tenant with unsaved edits keeps
    /// them, and anything else reloads from the service.
    /// </summary>
    public void RefreshData()
    {
        ApplyLocalizedText();

        if (!_services.HasTenant)
        {
            _terms = new QuoteTerms();
            _loadedTenantPath = null;
            _dirty = false;
            _includeSettingDirty = false;
            RenderAll();
            UpdateEnabledState();
            return;
        }

        // Nothing is reloaded mid-translation; Translate_Click calls RefreshData itself after
        // clearing the busy flag if the tenant changed.
        if (_busy)
            return;

        // Ungespeicherte Änderungen desselben Mandanten bleiben beim Aktualisieren erhalten.
        var currentTenant = _services.TenantPath;
        if (_dirty && string.Equals(_loadedTenantPath, currentTenant, StringComparison.OrdinalIgnoreCase))
        {
            // Only the checkbox value is refreshed from storage, and only if the user has not
            // changed it.
            if (!_includeSettingDirty)
                _terms.IncludeInQuotePdf = _services.QuoteTerms.Get().IncludeInQuotePdf;
            RenderAll();
            UpdateEnabledState();
            return;
        }

        _terms = _services.QuoteTerms.Get();
        _loadedTenantPath = currentTenant;
        _dirty = false;
        _includeSettingDirty = false;
        RenderAll();
        UpdateEnabledState();
    }

    private void ApplyLocalizedText()
    {
        PageTitle.Text = UiText.T("TermsPageTitle");
        PageSubtitle.Text = UiText.T("TermsPageSubtitle");
        InfoTitle.Text = UiText.T("TermsInfoTitle");
        InfoText.Text = UiText.T("TermsInfoText");
        SaveButtonText.Text = UiText.T("Save");
        ExportPdfButtonText.Text = UiText.T("TermsExportPdf");
        IncludeTermsOnQuotesText.Text = UiText.T("TermsIncludeInQuotePdf");
        TranslateButtonText.Text = UiText.T("TermsTranslateWithAi");
        CancelTranslationButton.Content = UiText.T("Cancel");
        GermanHint.Text = UiText.T("TermsGermanMasterHint");
        FrenchHint.Text = UiText.T("TermsTranslationHint");
        ItalianHint.Text = UiText.T("TermsTranslationHint");
        EnglishHint.Text = UiText.T("TermsTranslationHint");
        EditGermanButton.Content = UiText.T("TermsEditFormattedText");
        EditFrenchButton.Content = UiText.T("TermsEditFormattedText");
        EditItalianButton.Content = UiText.T("TermsEditFormattedText");
        EditEnglishButton.Content = UiText.T("TermsEditFormattedText");
    }

    private void UpdateEnabledState()
    {
        var canEdit = _services.HasTenant && !_services.IsReadOnly && !_busy;
        SaveButton.IsEnabled = canEdit;
        IncludeTermsOnQuotesCheck.IsEnabled = canEdit;

        // Exporting writes no tenant data, so it stays available in read-only mode.
        ExportPdfButton.IsEnabled = _services.HasTenant && !_busy;
        TranslateButton.IsEnabled = canEdit;
        EditGermanButton.IsEnabled = canEdit;
        EditFrenchButton.IsEnabled = canEdit;
        EditItalianButton.IsEnabled = canEdit;
        EditEnglishButton.IsEnabled = canEdit;
    }

    private void EditLanguage_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag names the language; ParseLanguage maps any unknown tag to German.
        if (_busy || _services.IsReadOnly || sender is not Button { Tag: string tag })
            return;

        var language = ParseLanguage(tag);
        var owner = Window.GetWindow(this);
        if (owner == null)
            return;

        var current = _terms.GetContent(language);
        // A false result means the editor was cancelled, and the working copy stays untouched.
        if (!RichTextEditorWindow.TryEdit(owner, current, language, out var updated))
            return;

        SetContent(language, updated);
        _dirty = true;
        // Only the edited language needs a new preview.
        Render(language);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_services.HasTenant || _services.IsReadOnly)
            return;

        var owner = Window.GetWindow(this);
        if (owner == null)
            return;

        // The unsaved edits belong to a tenant that is no longer active; the flags are cleared
        // first so RefreshData reloads instead of keeping them, and nothing is saved.
        if (!string.Equals(_loadedTenantPath, _services.TenantPath, StringComparison.OrdinalIgnoreCase))
        {
            _dirty = false;
            _includeSettingDirty = false;
            RefreshData();
            WindowHelpers.Warning(owner, UiText.T("TermsTenantChangedNotSaved"), UiText.T("TermsPageTitle"));
            return;
        }

        // Emptiness is judged on plain text, so markup without visible text counts as empty; an
        // empty German text alongside translations needs an explicit Yes, with No as the default.
        var deutschIsEmpty = string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(_terms.ContentDe));
        if (deutschIsEmpty && HasAnyTranslation())
        {
            var answer = ThemeMessageBox.Show(
                owner,
                UiText.T("TermsDisableWithTranslationsQuestion"),
                UiText.T("TermsPageTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (answer != MessageBoxResult.Yes)
                return;
        }

        try
        {
            if (!_includeSettingDirty)
                _terms.IncludeInQuotePdf = _services.QuoteTerms.Get().IncludeInQuotePdf;

            _services.QuoteTerms.Save(_terms);
            // Re-read after saving so the view shows exactly what the service stored.
            _terms = _services.QuoteTerms.Get();
            _loadedTenantPath = _services.TenantPath;
            _dirty = false;
            _includeSettingDirty = false;
            RenderAll();
            WindowHelpers.Info(owner, UiText.T("TermsSaved"), UiText.T("TermsPageTitle"));
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(owner, ex, UiText.T("TermsPageTitle"));
        }
    }

    private void IncludeTermsOnQuotesCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSettingEvents)
            return;

        // An indeterminate checkbox (null) counts as false.
        _terms.IncludeInQuotePdf = IncludeTermsOnQuotesCheck.IsChecked == true;
        _includeSettingDirty = true;
        _dirty = true;
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_services.HasTenant)
            return;

        var owner = Window.GetWindow(this);
        if (owner == null)
            return;

        // Uses the selected tab and the in-memory copy, so unsaved edits end up in the PDF.
        var language = SelectedLanguage();
        if (string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(_terms.GetContent(language))))
        {
            WindowHelpers.Warning(owner, UiText.T("TermsPdfLanguageEmpty"), UiText.T("TermsPageTitle"));
            return;
        }

        var filePath = WindowHelpers.ChooseSaveFile(
            owner,
            UiText.T("FileFilterPdf"),
            $"AGB_{LanguageLabel(language)}.pdf",
            UiText.T("TermsExportPdfTitle"));

        if (string.IsNullOrWhiteSpace(filePath))
            return;

        try
        {
            var company = _services.Company.Get();
            _services.QuotePdf.GenerateTermsPdf(company, _terms, language, filePath);
            WindowHelpers.Info(owner, UiText.T("TermsPdfSaved"), UiText.T("TermsPageTitle"));
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(owner, ex, UiText.T("TermsPageTitle"));
        }
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_services.HasTenant || _services.IsReadOnly)
            return;

        var owner = Window.GetWindow(this);
        if (owner == null)
            return;

        // German is the only translation source, so there must be visible German text.
        if (string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(_terms.ContentDe)))
        {
            WindowHelpers.Warning(owner, UiText.T("TermsGermanRequiredForTranslation"), UiText.T("TermsPageTitle"));
            return;
        }

        if (HasAnyTranslation())
        {
            var answer = ThemeMessageBox.Show(
                owner,
                UiText.T("TermsTranslationOverwriteQuestion"),
                UiText.T("TermsPageTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (answer != MessageBoxResult.Yes)
                return;
        }

        // The assistant check runs after both confirmations, so a declined question never reaches
        // it.
        if (!await AssistantFeatureGuard.EnsureReadyAsync(owner, UiText.T("TermsPageTitle")))
            return;

        // Captured before any await so the result can be matched against the tenant that was
        // active when the translation started.
        var tenantPath = _services.TenantPath;
        _translationCancellation?.Dispose();
        _translationCancellation = new CancellationTokenSource();
        var tenantChanged = false;
        SetBusy(true);

        try
        {
            // Created on the UI thread, Progress<T> posts each report back to it, so the controls
            // can be set directly; a report for French with 3 of 8 chunks fills the progress text
            // with FR, 3 and 8.
            var progress = new Progress<QuoteTermsTranslationProgress>(p =>
            {
                TranslationProgress.Value = p.Percent;
                ProgressText.Text = string.Format(UiText.Culture,
                    UiText.T("TermsTranslationProgress"),
                    LanguageLabel(p.Language),
                    p.CompletedChunks,
                    p.TotalChunks);
            });

            var result = await new QuoteTermsTranslationAssistantService()
                .TranslateAllFromGermanAsync(_terms, progress, _translationCancellation.Token);

            // Tenant-Wechsel während der Aufgabe darf nie andere Mandanten überschreiben.
            if (!_services.HasTenant || !string.Equals(_services.TenantPath, tenantPath, StringComparison.OrdinalIgnoreCase))
            {
                // The result is dropped; the finally block reloads for the new tenant.
                tenantChanged = true;
                return;
            }

            // The returned object replaces the whole working copy, but it stays unsaved until the
            // user reviews it and saves.
            _terms = result;
            _dirty = true;
            RenderAll();
            ProgressText.Text = UiText.T("TermsTranslationCompleted");
            TranslationProgress.Value = 100;
            WindowHelpers.Info(owner, UiText.T("TermsTranslationReviewSave"), UiText.T("TermsPageTitle"));
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves _terms as it was before the translation.
            ProgressText.Text = UiText.T("TermsTranslationCancelled");
        }
        catch (Exception ex)
        {
            AppLog.Error("AGB translation failed.", ex);
            WindowHelpers.Error(owner, ex, UiText.T("TermsTranslationFailedTitle"));
        }
        finally
        {
            // Busy must be cleared before RefreshData, which returns early while _busy is set.
            SetBusy(false);
            if (tenantChanged)
            {
                _dirty = false;
                _includeSettingDirty = false;
                RefreshData();
            }
        }
    }

    private void CancelTranslation_Click(object sender, RoutedEventArgs e)
        => _translationCancellation?.Cancel();

    private void SetBusy(bool busy)
    {
        _busy = busy;
        ProgressPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
        {
            TranslationProgress.Value = 0;
            ProgressText.Text = UiText.T("TermsTranslationStarting");
        }

        UpdateEnabledState();
        // Set after UpdateEnabledState, so Cancel is the only action enabled during a translation.
        CancelTranslationButton.IsEnabled = busy;
    }

    /// <summary>
    /// Counts only visible text, so translations made of formatting alone do not trigger the
    /// overwrite or empty-German questions.
    /// </summary>
    private bool HasAnyTranslation()
        => !string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(_terms.ContentFr))
        || !string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(_terms.ContentIt))
        || !string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(_terms.ContentEn));

    private void RenderAll()
    {
        // The try/finally guarantees the suppression flag is cleared even if setting the checkbox
        // throws.
        _suppressSettingEvents = true;
        try
        {
            IncludeTermsOnQuotesCheck.IsChecked = _terms.IncludeInQuotePdf;
        }
        finally
        {
            _suppressSettingEvents = false;
        }

        Render(CustomerLanguage.DE);
        Render(CustomerLanguage.FR);
        Render(CustomerLanguage.IT);
        Render(CustomerLanguage.EN);
    }

    private void Render(CustomerLanguage language)
    {
        // Any language outside FR, IT and EN falls back to the German preview.
        var target = language switch
        {
            CustomerLanguage.FR => FrenchPreview,
            CustomerLanguage.IT => ItalianPreview,
            CustomerLanguage.EN => EnglishPreview,
            _ => GermanPreview
        };

        // Font and foreground come from the preview control, so the document follows the current
        // theme.
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = target.FontFamily,
            FontSize = target.FontSize,
            Foreground = target.Foreground
        };

        RenderBlocks(document, RichTextContent.Parse(_terms.GetContent(language)));
        // An empty or unparsable text yields no blocks and shows a placeholder in the secondary
        // text brush instead of a blank preview.
        if (document.Blocks.Count == 0)
        {
            var empty = new Paragraph(new Run(UiText.T("TermsEmptyLanguage")))
            {
                Foreground = FindBrush("TextSecondaryBrush")
            };
            document.Blocks.Add(empty);
        }

        target.Document = document;
    }

    private static Brush FindBrush(string key)
        => System.Windows.Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Groups each run of consecutive list blocks of the same kind into one WPF List; for example
    /// Paragraph, Numbered, Numbered, Bulleted, Paragraph gives a paragraph, a decimal list with
    /// two items, a disc list with one item and a paragraph. Every kind other than Paragraph and
    /// Numbered gets disc markers. The inner loop always consumes at least the current block, so
    /// index advances on each pass.
    /// </summary>
    private static void RenderBlocks(FlowDocument document, IReadOnlyList<RichTextBlock> blocks)
    {
        for (var index = 0; index < blocks.Count;)
        {
            var block = blocks[index];
            if (block.Kind == RichTextBlockKind.Paragraph)
            {
                document.Blocks.Add(CreateParagraph(block.Runs));
                index++;
                continue;
            }

            var kind = block.Kind;
            var marker = kind == RichTextBlockKind.Numbered
                ? TextMarkerStyle.Decimal
                : TextMarkerStyle.Disc;
            var list = new List { MarkerStyle = marker, Padding = new Thickness(20, 0, 0, 0), Margin = new Thickness(0) };
            while (index < blocks.Count && blocks[index].Kind == kind)
            {
                var item = new ListItem();
                item.Blocks.Add(CreateParagraph(blocks[index].Runs));
                list.ListItems.Add(item);
                index++;
            }

            document.Blocks.Add(list);
        }
    }

    private static Paragraph CreateParagraph(IEnumerable<RichTextRun> runs)
    {
        // Every paragraph, including list items, gets 6 units of space below.
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var run in runs)
        {
            paragraph.Inlines.Add(new Run(run.Text)
            {
                FontWeight = run.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = run.Italic ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = run.Underline ? TextDecorations.Underline : null
            });
        }
        return paragraph;
    }

    private void SetContent(CustomerLanguage language, string value)
    {
        // Any language outside FR, IT and EN writes the German text.
        switch (language)
        {
            case CustomerLanguage.FR:
                _terms.ContentFr = value;
                break;
            case CustomerLanguage.IT:
                _terms.ContentIt = value;
                break;
            case CustomerLanguage.EN:
                _terms.ContentEn = value;
                break;
            default:
                _terms.ContentDe = value;
                break;
        }
    }

    private CustomerLanguage SelectedLanguage()
    {
        if (LanguageTabs.SelectedItem == FrenchTab)
            return CustomerLanguage.FR;
        if (LanguageTabs.SelectedItem == ItalianTab)
            return CustomerLanguage.IT;
        if (LanguageTabs.SelectedItem == EnglishTab)
            return CustomerLanguage.EN;
        // Falls back to German when no other tab is selected.
        return CustomerLanguage.DE;
    }

    private static CustomerLanguage ParseLanguage(string value)
        => value.ToUpperInvariant() switch
        {
            "FR" => CustomerLanguage.FR,
            "IT" => CustomerLanguage.IT,
            "EN" => CustomerLanguage.EN,
            _ => CustomerLanguage.DE
        };

    /// <summary>
    /// Short code used in export file names and in the translation progress text.
    /// </summary>
    private static string LanguageLabel(CustomerLanguage language)
        => language switch
        {
            CustomerLanguage.FR => "FR",
            CustomerLanguage.IT => "IT",
            CustomerLanguage.EN => "EN",
            _ => "DE"
        };
}
