/*
 * Edits a serialized rich-text string in a modal dialog. The string is parsed by
 * RichTextContent.Parse into blocks, drawn as a FlowDocument in the editor, and on save read back
 * into blocks, merged into runs and serialized again. Toolbar buttons and Ctrl shortcuts all go
 * through ExecuteEditingCommand, which refocuses the editor and refreshes the toolbar. The
 * assistant actions serialize the current text, send it to AssistantRichTextService and reload the
 * answer as a new document. Those actions share one cancellation source that is cancelled when the
 * window starts closing. Callers use TryEdit, which gives back the edited value only when the user
 * saved.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class RichTextEditorWindow
{
    /// <summary>
    /// Passed to every assistant request so rewrites and proofreading use the customer's language.
    /// </summary>
    private readonly CustomerLanguage _language;
    /// <summary>
    /// Shared by all assistant requests from this window; cancelled on Closing and disposed on
    /// Closed, so cancellation always happens before disposal.
    /// </summary>
    private readonly CancellationTokenSource _assistantCancellation = new();

    public RichTextEditorWindow(string value, CustomerLanguage language = CustomerLanguage.DE)
    {
        InitializeComponent();
        // A null input is stored as an empty string, so RichTextValue is never null even if the
        // dialog is cancelled.
        RichTextValue = value ?? string.Empty;
        _language = language;
        ApplyLocalizedText();
        // Runs after InitializeComponent because LoadContent copies font and colour from the
        // Editor control.
        LoadContent(RichTextValue);
        UpdateAssistantAvailability();
        ThemeManager.ThemeChanged += ThemeManager_ThemeChanged;
        Closed += RichTextEditorWindow_Closed;
        // Cancelling here makes a running assistant call end with OperationCanceledException,
        // which RunAssistantActionAsync swallows.
        Closing += (_, _) => _assistantCancellation.Cancel();
        Activated += (_, _) => UpdateAssistantAvailability();
    }

    /// <summary>
    /// Editorets dokument bygges med editorens <c>Control.Foreground</c> som sin egen grunnfarge - ved
    /// temaskifte oppdateres den, ellers ville teksten beholde fargen fra da dokumentet ble bygget.
    /// </summary>
    private void ThemeManager_ThemeChanged(object sender, EventArgs e)
    {
        if (Editor?.Document is { } document) document.Foreground = Editor.Foreground;
    }

    private void RichTextEditorWindow_Closed(object sender, EventArgs e)
    {
        ThemeManager.ThemeChanged -= ThemeManager_ThemeChanged;
        _assistantCancellation.Dispose();
    }

    public string RichTextValue { get; private set; }

    /// <summary>
    /// On cancel the out value is the original text, or an empty string when the original was null,
    /// so callers can use it either way.
    /// </summary>
    public static bool TryEdit(Window owner, string currentValue, CustomerLanguage language, out string value)
    {
        var dialog = new RichTextEditorWindow(currentValue, language) { Owner = owner };
        if (dialog.ShowDialog() == true)
        {
            value = dialog.RichTextValue;
            return true;
        }

        value = currentValue ?? string.Empty;
        return false;
    }

    private void ApplyLocalizedText()
    {
        Title = UiText.T("RichTextEditorTitle");
        HintText.Text = UiText.T("RichTextEditorHint");
        ApplyLocalizedToolTip(BoldButton, UiText.T("RichTextBold"));
        ApplyLocalizedToolTip(ItalicButton, UiText.T("RichTextItalic"));
        ApplyLocalizedToolTip(UnderlineButton, UiText.T("RichTextUnderline"));
        ApplyLocalizedToolTip(BulletButton, UiText.T("RichTextBullets"));
        ApplyLocalizedToolTip(NumberButton, UiText.T("RichTextNumberedList"));
        ApplyLocalizedToolTip(ClearButton, UiText.T("RichTextClearFormatting"));
        ApplyLocalizedToolTip(RewriteButton, UiText.T("AssistantRewriteTooltip"));
        ApplyLocalizedToolTip(ProofreadButton, UiText.T("AssistantProofreadTooltip"));
        SaveButton.Content = UiText.T("Save");
        CancelButton.Content = UiText.T("Cancel");
    }

    /// <summary>Verktøytips og skjermleserens navn følger samme tekst - ellers beskriver de to ulike ting.</summary>
    private static void ApplyLocalizedToolTip(Button button, string text)
    {
        button.ToolTip = text;
        AutomationProperties.SetName(button, text);
    }

    private void LoadContent(string value)
    {
        // The new document takes the editor's font, size and colour, so re-rendered text looks
        // like typed text; zero page padding removes the FlowDocument default margin.
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = Editor.FontFamily,
            FontSize = Editor.FontSize,
            Foreground = Editor.Foreground
        };
        RenderBlocks(document, RichTextContent.Parse(value));
        // Empty input yields no blocks; one empty paragraph gives the caret somewhere to stand.
        if (document.Blocks.Count == 0) document.Blocks.Add(new Paragraph());
        Editor.Document = document;
        Editor.CaretPosition = document.ContentStart;
    }

    private static void RenderBlocks(FlowDocument document, IReadOnlyList<RichTextBlock> blocks)
    {
        // The index is advanced by hand because a list consumes several blocks at once. For
        // example, Paragraph, Bullet, Bullet, Numbered becomes a paragraph, a two-item bullet list
        // and a one-item numbered list.
        var index = 0;
        while (index < blocks.Count)
        {
            var block = blocks[index];
            if (block.Kind == RichTextBlockKind.Paragraph)
            {
                document.Blocks.Add(CreateParagraph(block.Runs));
                index++;
                continue;
            }

            // Sammenhengende opplistingspunkter av samme type blir til én liste i flytdokumentet -
            // et enkelt punkt alene tegnes også som en liste med ett element.
            var kind = block.Kind;
            var list = new List
            {
                MarkerStyle = kind == RichTextBlockKind.Numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                Padding = new Thickness(20, 0, 0, 0),
                Margin = new Thickness(0)
            };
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
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        foreach (var item in runs)
        {
            // Each run carries only bold, italic and underline; a null TextDecorations means no
            // decoration.
            var run = new Run(item.Text)
            {
                FontWeight = item.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = item.Italic ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = item.Underline ? TextDecorations.Underline : null
            };
            paragraph.Inlines.Add(run);
        }
        return paragraph;
    }

    /// <summary>
    /// Turns the document back into blocks, the inverse of RenderBlocks. Top-level blocks that are
    /// neither Paragraph nor List are dropped. A list item holding two paragraphs becomes two list
    /// blocks, so after a reload it shows as two items.
    /// </summary>
    private string SerializeContent()
    {
        var blocks = new List<RichTextBlock>();
        foreach (var block in Editor.Document.Blocks)
        {
            switch (block)
            {
                case Paragraph paragraph:
                    blocks.Add(new RichTextBlock(RichTextBlockKind.Paragraph, SerializeInlines(paragraph.Inlines)));
                    break;
                case List list:
                    // Decimal markers map to Numbered; any other marker style, including ones set
                    // by the editing commands, maps to Bullet.
                    var kind = list.MarkerStyle == TextMarkerStyle.Decimal
                        ? RichTextBlockKind.Numbered
                        : RichTextBlockKind.Bullet;
                    foreach (var item in list.ListItems)
                    {
                        var paragraphs = item.Blocks.OfType<Paragraph>().ToList();
                        // An item without paragraphs still yields an empty block, so the number of
                        // items survives the round trip.
                        if (paragraphs.Count == 0)
                        {
                            blocks.Add(new RichTextBlock(kind, Array.Empty<RichTextRun>()));
                            continue;
                        }

                        foreach (var paragraph in paragraphs)
                            blocks.Add(new RichTextBlock(kind, SerializeInlines(paragraph.Inlines)));
                    }
                    break;
            }
        }
        return RichTextContent.Serialize(blocks);
    }

    private static IReadOnlyList<RichTextRun> SerializeInlines(InlineCollection inlines)
    {
        var runs = new List<RichTextRun>();
        // Top-level inlines start with no inherited formatting.
        foreach (var inline in inlines)
            AppendInline(inline, runs, false, false, false);
        return MergeAdjacentRuns(runs);
    }

    private static void AppendInline(Inline inline, List<RichTextRun> runs, bool inheritedBold, bool inheritedItalic, bool inheritedUnderline)
    {
        // Bold means an OpenType weight of at least Bold (700), so SemiBold counts as normal and
        // ExtraBold as bold. Flags are OR-ed with the parent's, so a child can never switch off
        // formatting an enclosing span turned on.
        var bold = inheritedBold || inline.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight();
        var italic = inheritedItalic || inline.FontStyle == FontStyles.Italic;
        var underline = inheritedUnderline || HasUnderline(inline.TextDecorations);
        switch (inline)
        {
            // Empty runs are skipped; inline types not matched here contribute no text.
            case Run run when run.Text.Length > 0:
                runs.Add(new RichTextRun(run.Text, bold, italic, underline));
                break;
            case LineBreak:
                // A line break is stored as Environment.NewLine with the surrounding formatting.
                runs.Add(new RichTextRun(Environment.NewLine, bold, italic, underline));
                break;
            case Span span:
                // Bold, Italic, Underline and Hyperlink elements derive from Span, so their
                // children are reached here with the span's flags passed down.
                foreach (var child in span.Inlines) AppendInline(child, runs, bold, italic, underline);
                break;
        }
    }

    private static bool HasUnderline(TextDecorationCollection decorations)
        => decorations != null && decorations.Any(decoration => decoration.Location == TextDecorationLocation.Underline);

    /// <summary>
    /// Joins neighbours whose three flags match. For example, ("Hel", bold), ("lo", bold), (" x",
    /// plain) becomes ("Hello", bold), (" x", plain). Runs that are equal but not adjacent stay
    /// separate.
    /// </summary>
    private static IReadOnlyList<RichTextRun> MergeAdjacentRuns(IEnumerable<RichTextRun> runs)
    {
        var merged = new List<RichTextRun>();
        foreach (var item in runs)
        {
            if (merged.Count > 0)
            {
                var previous = merged[^1];
                if (previous.Bold == item.Bold && previous.Italic == item.Italic && previous.Underline == item.Underline)
                {
                    merged[^1] = previous with { Text = previous.Text + item.Text };
                    continue;
                }
            }
            merged.Add(item);
        }
        return merged;
    }

    private void Bold_Click(object sender, System.Windows.RoutedEventArgs e) => ExecuteEditingCommand(EditingCommands.ToggleBold);
    private void Italic_Click(object sender, System.Windows.RoutedEventArgs e) => ExecuteEditingCommand(EditingCommands.ToggleItalic);
    private void Underline_Click(object sender, System.Windows.RoutedEventArgs e) => ExecuteEditingCommand(EditingCommands.ToggleUnderline);
    private void Bullet_Click(object sender, System.Windows.RoutedEventArgs e) => ExecuteEditingCommand(EditingCommands.ToggleBullets);
    private void Number_Click(object sender, System.Windows.RoutedEventArgs e) => ExecuteEditingCommand(EditingCommands.ToggleNumbering);

    private void ExecuteEditingCommand(System.Windows.Input.RoutedUICommand command)
    {
        // The command targets the editor explicitly, and focus goes back to the editor because
        // clicking a toolbar button took it.
        command.Execute(null, Editor);
        Editor.Focus();
        UpdateToolbarState();
    }

    private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Acts only on the current selection; an empty decoration collection removes underline,
        // and list structure is left alone.
        Editor.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
        Editor.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
        Editor.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, new TextDecorationCollection());
        Editor.Focus();
        UpdateToolbarState();
    }

    private void Editor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 && e.Key == Key.B) ExecuteEditingCommand(EditingCommands.ToggleBold);
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 && e.Key == Key.I) ExecuteEditingCommand(EditingCommands.ToggleItalic);
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 && e.Key == Key.U) ExecuteEditingCommand(EditingCommands.ToggleUnderline);
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && e.Key == Key.D7) ExecuteEditingCommand(EditingCommands.ToggleNumbering);
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && e.Key == Key.D8) ExecuteEditingCommand(EditingCommands.ToggleBullets);
        else return;
        // Only reached for a matched shortcut; marking it handled stops the editor's own handling
        // from toggling the same formatting a second time.
        e.Handled = true;
    }

    private void Editor_SelectionChanged(object sender, System.Windows.RoutedEventArgs e) => UpdateToolbarState();

    private void UpdateToolbarState()
    {
        // Returns when the editor or its selection is not available yet.
        if (Editor?.Selection == null) return;
        var boldSelected = IsSelectionPropertySet(TextElement.FontWeightProperty, FontWeights.Bold);
        // A mixed selection returns UnsetValue, so the button shows as active only when the whole
        // selection is bold.
        BoldButton.FontWeight = boldSelected ? FontWeights.ExtraBold : FontWeights.Bold;
        var italicSelected = IsSelectionPropertySet(TextElement.FontStyleProperty, FontStyles.Italic);
        // Full opacity marks an active toggle; 0.72 dims it.
        ItalicButton.Opacity = italicSelected ? 1.0 : 0.72;
        UnderlineButton.Opacity = SelectionHasUnderline() ? 1.0 : 0.72;
    }

    private bool IsSelectionPropertySet(System.Windows.DependencyProperty property, object expected)
    {
        var value = Editor.Selection.GetPropertyValue(property);
        return value != DependencyProperty.UnsetValue && Equals(value, expected);
    }

    private bool SelectionHasUnderline()
    {
        // A mixed underline state is not a TextDecorationCollection, so the result is false.
        return Editor.Selection.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection decorations && HasUnderline(decorations);
    }

    private void UpdateAssistantAvailability()
    {
        var visibility = Visibility.Visible;
        AssistantSeparator.Visibility = visibility;
        RewriteButton.Visibility = visibility;
        ProofreadButton.Visibility = visibility;
    }

    private async void Rewrite_Click(object sender, System.Windows.RoutedEventArgs e)
        => await RunAssistantActionAsync(AssistantRichTextOperation.Rewrite);

    private async void Proofread_Click(object sender, System.Windows.RoutedEventArgs e)
        => await RunAssistantActionAsync(AssistantRichTextOperation.Proofread);

    private async Task RunAssistantActionAsync(AssistantRichTextOperation operation)
    {
        // Stops quietly when the guard reports the assistant is not ready, and also when the text
        // is empty or only whitespace, so no empty request is sent.
        if (!await AssistantFeatureGuard.EnsureReadyAsync(this, Title, _assistantCancellation.Token)) return;
        var content = SerializeContent();
        if (string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(content))) return;

        // The whole UI is locked while the request runs because the answer replaces the entire
        // document, which would discard any edits made in the meantime.
        SetAssistantBusy(true);
        try
        {
            var service = new AssistantRichTextService();
            // An unknown operation throws here and is caught below, where it is logged and shown
            // as a warning.
            var result = operation switch
            {
                AssistantRichTextOperation.Rewrite => await service.RewriteAsync(content, _language, _assistantCancellation.Token),
                AssistantRichTextOperation.Proofread => await service.ProofreadAsync(content, _language, _assistantCancellation.Token),
                _ => throw new ArgumentOutOfRangeException(nameof(operation))
            };
            // The result is reloaded only while the window is still loaded; LoadContent builds a
            // fresh document and puts the caret at its start.
            if (IsLoaded) LoadContent(result);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure is logged, and the user is warned only if the window is still
            // open.
            AppLog.Error("Assistant WPF rich-text action failed.", ex);
            if (IsLoaded) WindowHelpers.Warning(this, UiText.T("AssistantTextActionFailed"), Title);
        }
        finally
        {
            // The controls are unlocked only while the window is still loaded, so a closed
            // window's controls are not touched.
            if (IsLoaded) SetAssistantBusy(false);
        }
    }

    private void SetAssistantBusy(bool busy)
    {
        AssistantProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RewriteButton.IsEnabled = ProofreadButton.IsEnabled = !busy;
        BoldButton.IsEnabled = ItalicButton.IsEnabled = UnderlineButton.IsEnabled = BulletButton.IsEnabled = !busy;
        // Cancel stays enabled during a request, so the user can close the window, and closing
        // cancels the call through Closing.
        NumberButton.IsEnabled = ClearButton.IsEnabled = SaveButton.IsEnabled = !busy;
        Editor.IsEnabled = !busy;
    }

    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog and makes ShowDialog in TryEdit return true,
        // which hands RichTextValue to the caller.
        RichTextValue = SerializeContent();
        DialogResult = true;
    }
}
