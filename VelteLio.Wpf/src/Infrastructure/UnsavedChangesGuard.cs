/*
 * Stops a WPF window from closing with changed input by comparing two text fingerprints of its
 * logical tree. The first, the baseline, is taken when the content first renders or when MarkClean
 * is called. The second is taken during Closing. Fingerprint walks the tree recursively and
 * records editable text boxes, date pickers, combo boxes, toggle buttons and the readable scalar
 * public properties of rows in editable data grids. If the two strings differ, the user is asked
 * to confirm discarding, and answering No cancels the close. After a save, calling MarkClean makes
 * the saved state the new baseline.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// Prompts unsaved-changes confirmation before a window closes when any form field is dirty.
/// </summary>
public sealed class UnsavedChangesGuard
{
    private readonly Window _window;
    private readonly Func<bool> _isReadOnly;
    /// <summary>
    /// Stays null until ContentRendered or MarkClean runs; while it is null, OnClosing never
    /// prompts.
    /// </summary>
    private string? _cleanState;

    private UnsavedChangesGuard(Window window, Func<bool> isReadOnly)
    {
        _window = window;
        _isReadOnly = isReadOnly;
        // Takes the baseline only if MarkClean has not already set one, so an earlier explicit
        // baseline is kept.
        window.ContentRendered += (_, _) =>
        {
            if (_cleanState is null)
            {
                _cleanState = Fingerprint(window);
            }
        };
        window.Closing += OnClosing;
    }

    public static UnsavedChangesGuard Attach(Window window, Func<bool>? isReadOnly = null)
    {
        return new UnsavedChangesGuard(window, isReadOnly ?? (() => false));
    }

    public void MarkClean()
    {
        _cleanState = Fingerprint(_window);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // In UI test runs the guard is skipped unless the test runtime switches it on explicitly.
        if (UiTestRuntime.IsEnabled && !UiTestRuntime.UnsavedChangesGuardEnabled)
        {
            return;
        }

        // A DialogResult of true marks an accepted close, and the read-only predicate is evaluated
        // at close time rather than at attach time.
        if (_window.DialogResult == true || _cleanState is null || _isReadOnly())
        {
            return;
        }

        var current = Fingerprint(_window);
        if (string.Equals(current, _cleanState, StringComparison.Ordinal))
        {
            return;
        }

        // Confirm returns true only for Yes, so No or dismissing the box cancels the close.
        if (!WindowHelpers.Confirm(_window, UiText.T("DiscardUnsavedChanges")))
        {
            e.Cancel = true;
        }
    }

    public static string Fingerprint(DependencyObject root)
    {
        var builder = new StringBuilder();
        // Reference equality lets an object reached twice be recorded once and stops the walk from
        // looping on cycles.
        Append(builder, root, new HashSet<object>(ReferenceEqualityComparer.Instance));
        return builder.ToString();
    }

    private static void Append(StringBuilder builder, object? node, HashSet<object> visited)
    {
        if (node is null || !visited.Add(node))
        {
            return;
        }

        switch (node)
        {
            case TextBox textBox when !textBox.IsReadOnly:
                // Each entry gets a type tag and ends with the unit-separator character, so
                // adjacent values cannot run together; read-only text boxes add nothing, but their
                // children are still visited.
                builder.Append("T:").Append(textBox.Text).Append('\u001F');
                break;
            case DatePicker datePicker:
                builder.Append("D:").Append(datePicker.SelectedDate?.ToString("O")).Append('\u001F');
                break;
            case ComboBox comboBox:
                // SelectedValue is preferred over SelectedItem, and Text is appended as well, so
                // typed text in an editable combo also counts as a change.
                builder.Append("C:").Append(comboBox.SelectedValue ?? comboBox.SelectedItem).Append('|')
                    .Append(comboBox.Text).Append('\u001F');
                break;
            case ToggleButton toggleButton:
                builder.Append("B:").Append(toggleButton.IsChecked).Append('\u001F');
                break;
            // Only editable grids contribute, one record per row item via AppendItem.
            case DataGrid dataGrid when !dataGrid.IsReadOnly:
                foreach (var item in dataGrid.Items)
                {
                    AppendItem(builder, item);
                }

                break;
        }

        // Recursion into logical children happens whether or not the node matched a case, and
        // non-DependencyObject children such as plain strings end the walk there.
        if (node is DependencyObject dependencyObject)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(dependencyObject))
            {
                Append(builder, child, visited);
            }
        }
    }

    private static void AppendItem(StringBuilder builder, object? item)
    {
        // The grid's blank new-row placeholder is skipped, so showing the add row does not alter
        // the fingerprint.
        if (item is null || item == CollectionView.NewItemPlaceholder)
        {
            return;
        }

        foreach (var property in item.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Indexers are skipped because GetValue without index arguments cannot read them.
            if (!property.CanRead || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            var value = property.GetValue(item);
            // Nested collections are skipped while strings are kept, so edits inside a row's child
            // lists do not change the fingerprint.
            if (value is IEnumerable and not string)
            {
                continue;
            }

            // A row with Name "A" and Qty 2 yields "Name=A;Qty=2;" followed by the record
            // separator; a null value appends nothing after "=".
            builder.Append(property.Name).Append('=').Append(value).Append(';');
        }

        builder.Append('\u001E');
    }
}
