using System.Windows.Controls;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// Editable ComboBox whose drop-down keeps only the items whose display text contains what the
/// user types. Typing clears the selection, so callers resolve the typed text themselves.
/// </summary>
public class SearchableComboBox : ComboBox
{
    private TextBox? _editor;
    private bool _updating;

    public SearchableComboBox()
    {
        IsEditable = true;
        IsTextSearchEnabled = false;
        StaysOpenOnEdit = true;
    }

    public override void OnApplyTemplate()
    {
        if (_editor is not null)
            _editor.TextChanged -= Editor_TextChanged;
        base.OnApplyTemplate();
        _editor = GetTemplateChild("PART_EditableTextBox") as TextBox;
        if (_editor is not null)
            _editor.TextChanged += Editor_TextChanged;
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only the user's typing filters; the text written for a picked item leaves the list whole.
        if (_updating || _editor is not { IsKeyboardFocused: true } editor)
            return;
        var typed = editor.Text;
        if (SelectedItem is not null && DisplayText(SelectedItem) == typed)
            return;
        _updating = true;
        try
        {
            var caret = editor.CaretIndex;
            SelectedItem = null;
            var term = typed.Trim();
            Items.Filter = term.Length == 0
                ? null
                : item => DisplayText(item).Contains(term, StringComparison.CurrentCultureIgnoreCase);
            editor.Text = typed;
            editor.CaretIndex = caret;
            IsDropDownOpen = Items.Count > 0;
        }
        finally
        {
            _updating = false;
        }
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        if (!_updating && SelectedItem is not null)
            ClearFilter();
    }

    protected override void OnDropDownClosed(EventArgs e)
    {
        base.OnDropDownClosed(e);
        ClearFilter();
    }

    /// <summary>
    /// Shows all items again and keeps the picked item, or the typed text when nothing was picked.
    /// </summary>
    private void ClearFilter()
    {
        if (Items.Filter is null)
            return;
        _updating = true;
        try
        {
            var selected = SelectedItem;
            var text = Text;
            Items.Filter = null;
            SelectedItem = selected;
            if (selected is null)
                Text = text;
        }
        finally
        {
            _updating = false;
        }
    }

    private string DisplayText(object item)
    {
        var value = string.IsNullOrEmpty(DisplayMemberPath)
            ? item
            : item.GetType().GetProperty(DisplayMemberPath)?.GetValue(item);
        return value?.ToString() ?? string.Empty;
    }
}
