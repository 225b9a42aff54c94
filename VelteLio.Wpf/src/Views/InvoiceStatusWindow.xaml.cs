/*
 * Dialog that lists the given invoice statuses with localized labels and returns the chosen one.
 * It preselects the current status if offered, otherwise the first. OK sets a true result only
 * while a status is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VelteLio.Domain;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class InvoiceStatusWindow : Window
{
    /// <summary>
    /// Throws when read with nothing selected, for example after an empty status list.
    /// </summary>
    public InvoiceStatus SelectedStatus => StatusBox.SelectedValue is InvoiceStatus status ? status : throw new InvalidOperationException(UiText.T("InvoiceStatusRequired"));

    public InvoiceStatusWindow(IEnumerable<InvoiceStatus> statuses, InvoiceStatus current)
    {
        InitializeComponent();
        ApplyButton.Content = UiText.T("WpfApply");
        var values = statuses.Select(x => new StatusOption(x, UiText.Status(x))).ToList();
        StatusBox.ItemsSource = values;
        // If the current status is missing from the list, the first option is selected; an empty
        // list leaves the selection null.
        StatusBox.SelectedValue = values.Any(x => x.Value == current) ? current : values.FirstOrDefault()?.Value;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (StatusBox.SelectedValue is not InvoiceStatus) return;
        DialogResult = true;
    }

    private sealed record StatusOption(InvoiceStatus Value, string Text)
    {
        /// <summary>
        /// Supplies the localized label wherever the option is rendered as text.
        /// </summary>
        public override string ToString() => Text;
    }
}
