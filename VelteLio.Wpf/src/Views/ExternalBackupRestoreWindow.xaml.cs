/*
 * Shows the external backups found, each labelled with its tenant, local creation time and
 * provider, and lets the user pick one to restore. Both the Restore button and a double-click on
 * an item go through ConfirmRestore. It stores the chosen backup in SelectedBackup and closes the
 * dialog with a true result, so callers read SelectedBackup only after a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VelteLio.Application.Services;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

public partial class ExternalBackupRestoreWindow : Window
{
    public DiscoveredExternalBackup? SelectedBackup { get; private set; }

    public ExternalBackupRestoreWindow(IReadOnlyList<DiscoveredExternalBackup> backups)
    {
        InitializeComponent();
        Title = UiText.T("ExternalBackupRestoreTitle");
        HeadlineText.Text = UiText.T("ExternalBackupRestoreHeadline");
        IntroText.Text = UiText.T("ExternalBackupRestoreIntro");
        RestoreButton.Content = UiText.T("ExternalBackupRestoreButton");
        SkipButton.Content = UiText.T("ExternalBackupRestoreSkipButton");
        // Each backup is paired with its formatted label, so the list shows text while the
        // selection still yields the original backup object.
        BackupsList.ItemsSource = backups.Select(x => new BackupItem(x, FormatBackup(x))).ToList();
        BackupsList.DisplayMemberPath = nameof(BackupItem.DisplayText);
        if (BackupsList.Items.Count > 0)
        {
            // Preselecting the first entry lets Restore work without a click; an empty list leaves
            // nothing selected.
            BackupsList.SelectedIndex = 0;
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e) => ConfirmRestore();

    private void BackupsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click on empty list space or the scrollbar has no ListBoxItem container, so
        // only a double-click on an actual entry restores.
        if (e.OriginalSource is DependencyObject source
            && BackupsList.ContainerFromElement(source) is System.Windows.Controls.ListBoxItem)
        {
            ConfirmRestore();
        }
    }

    private void ConfirmRestore()
    {
        // Restore on an unselected list reaches here with no item; the dialog then stays open.
        if (BackupsList.SelectedItem is not BackupItem item)
        {
            return;
        }

        // Setting DialogResult closes the dialog, so the result property is filled first.
        SelectedBackup = item.Backup;
        DialogResult = true;
    }

    /// <summary>
    /// Tenant name, creation time in local time and provider name become format arguments 0, 1 and
    /// 2 of the localized template, formatted with the UI culture.
    /// </summary>
    private static string FormatBackup(DiscoveredExternalBackup backup) =>
        string.Format(UiText.Culture, UiText.T("ExternalBackupRestoreItem"), backup.TenantName, backup.CreatedAt.ToLocalTime(), backup.ProviderName);

    private sealed record BackupItem(DiscoveredExternalBackup Backup, string DisplayText);
}
