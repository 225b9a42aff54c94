/*
 * Edits an invoice's dunning block in a dialog. The constructor copies the invoice's flag, reason
 * and optional end date into the controls, and UpdateState enables or disables the dependent
 * inputs. Save_Click validates the input and exposes the choices through read-only properties,
 * which the caller reads once DialogResult is true.
 */
using VelteLio.Wpf.Infrastructure;
using System.Windows;

namespace VelteLio.Wpf.Views;

public partial class DunningBlockWindow : Window
{
    public DunningBlockWindow(Domain.Invoice invoice)
    {
        InitializeComponent();
        Title = AppText.Format("DunningBlockTitle", invoice.InvoiceNo);
        TitleText.Text = Title;
        BlockedCheck.IsChecked = invoice.DunningBlocked;
        ReasonBox.Text = invoice.DunningBlockReason ?? string.Empty;
        UntilCheck.IsChecked = invoice.DunningBlockedUntil.HasValue;
        // Without a stored end date, the picker is prefilled with today plus 14 days, but
        // UntilCheck stays unchecked, so that default is unused unless the user ticks it.
        UntilPicker.SelectedDate = (invoice.DunningBlockedUntil ?? DateOnly.FromDateTime(DateTime.Today.AddDays(14))).ToDateTime(TimeOnly.MinValue);
        UpdateState();
    }

    public bool IsBlocked { get; private set; }
    public string Reason { get; private set; }
    public bool HasUntilDate { get; private set; }
    public DateOnly? BlockedUntil { get; private set; }

    private void BlockedCheck_Changed(object sender, RoutedEventArgs e)
        => UpdateState();

    private void UntilCheck_Changed(object sender, RoutedEventArgs e)
        => UpdateState();

    private void UpdateState()
    {
        // Skips calls made before the named controls exist, such as check events raised while
        // InitializeComponent is still loading.
        if (ReasonBox is null)
        {
            return;
        }

        var enabled = BlockedCheck.IsChecked == true;
        ReasonBox.IsEnabled = enabled;
        UntilCheck.IsEnabled = enabled;
        UntilPicker.IsEnabled = enabled && UntilCheck.IsChecked == true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        IsBlocked = BlockedCheck.IsChecked == true;
        // An end date only counts while blocked, so unblocking drops it even if UntilCheck stays
        // ticked.
        HasUntilDate = IsBlocked && UntilCheck.IsChecked == true;
        if (HasUntilDate && UntilPicker.SelectedDate is null)
        {
            WindowHelpers.Warning(this, UiText.T("DunningBlockUntilDateRequired"), UiText.T("DunningBlock"));
            UntilPicker.Focus();
            return;
        }

        Reason = ReasonBox.Text.Trim();
        // Keeps only the date part of the picked value. Reason is set above even when the invoice
        // is not blocked.
        BlockedUntil = HasUntilDate ? DateOnly.FromDateTime(UntilPicker.SelectedDate!.Value.Date) : null;
        DialogResult = true;
    }
}
