/*
 * Manages external backups of the open tenant in a WPF window. It shows backup status, the
 * destination, the last successful backup time and a grid of discovered backups, and lets the user
 * configure or disable the destination, start a backup and restore a selected backup. Configure,
 * Disable and BackupNow end by calling RefreshAll on success. RefreshAll rereads status from the
 * external-backup service and then reruns discovery. Service errors are caught and shown through
 * WindowHelpers.Error instead of escaping the handler.
 */
using System;
using System.Windows;
using VelteLio.Application.Services;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

public partial class ExternalBackupWindow : Window
{
    private readonly AppServices _services;

    public ExternalBackupWindow(AppServices services)
    {
        InitializeComponent();
        // Only the first column header is localized here, and the count check keeps a grid with no
        // columns from throwing.
        if (BackupsGrid.Columns.Count > 0)
        {
            BackupsGrid.Columns[0].Header = UiText.T("ExternalBackupCreatedAt");
        }
        _services = services;
        // The first refresh runs once the window has loaded, after _services has been assigned.
        Loaded += (_, _) => RefreshAll();
    }

    /// <summary>
    /// Throws a localized error instead of returning null, so a caller that skipped the HasTenant
    /// check fails with a readable message.
    /// </summary>
    private string TenantPath => _services.TenantPath ?? throw new InvalidOperationException(UiText.T("ErrorNoTenantOpenedShort"));

    /// <summary>
    /// Null when nothing is selected or the selected row is not a DiscoveredExternalBackup.
    /// </summary>
    private DiscoveredExternalBackup? SelectedBackup => BackupsGrid?.SelectedItem as DiscoveredExternalBackup;

    private void RefreshAll()
    {
        // With no tenant, the labels show dashes, the grid is emptied, backing up is disabled and
        // discovery is not run.
        if (!_services.HasTenant)
        {
            StatusText.Text = UiText.T("NoTenantOpened");
            DestinationText.Text = "—";
            LastBackupText.Text = "—";
            BackupsGrid.ItemsSource = Array.Empty<DiscoveredExternalBackup>();
            BackupNowButton.IsEnabled = false;
            return;
        }

        var status = _services.ExternalBackup.GetStatus(TenantPath);
        // The Failed case relies on the status carrying an error message, and any health value not
        // listed falls back to the unknown text.
        StatusText.Text = status.Health switch
        {
            ExternalBackupHealth.NotConfigured => UiText.T("ExternalBackupNotConfiguredShort"),
            ExternalBackupHealth.Healthy => UiText.T("ExternalBackupCurrentShort"),
            ExternalBackupHealth.NeedsBackup => UiText.T("ExternalBackupPendingShort"),
            ExternalBackupHealth.DestinationUnavailable => UiText.T("ExternalBackupUnavailableShort"),
            ExternalBackupHealth.Failed => AppText.Format("ExternalBackupFailedDetail", status.ErrorMessage!),
            _ => UiText.T("ExternalBackupUnknownShort")
        };
        DestinationText.Text = string.IsNullOrWhiteSpace(status.DestinationRoot) ? "—" : status.DestinationRoot;
        // The UTC time is converted to local time and formatted with the UI culture's "g" short
        // date-and-time pattern, and a dash means no successful backup is recorded.
        LastBackupText.Text = status.LastSuccessfulBackupUtc?.ToLocalTime().ToString("g", UiText.Culture) ?? "—";
        // Backing up needs a writable tenant and a configured destination.
        BackupNowButton.IsEnabled = !_services.IsReadOnly && status.Health != ExternalBackupHealth.NotConfigured;
        DiscoverBackups();
    }

    private void DiscoverBackups()
    {
        try
        {
            OperationText.Text = UiText.T("ExternalBackupSearching");
            var backups = _services.ExternalBackup.DiscoverBackups();
            BackupsGrid.ItemsSource = backups;
            // For example, three discovered backups select the formatted count text, while zero
            // and one have their own texts.
            OperationText.Text = backups.Count switch
            {
                0 => UiText.T("ExternalBackupNoneFound"),
                1 => UiText.T("ExternalBackupFoundOne"),
                _ => AppText.Format("ExternalBackupFoundCount", backups.Count)
            };
        }
        catch (Exception ex)
        {
            // Clears the searching text so it does not stay on screen after a failure.
            OperationText.Text = string.Empty;
            WindowHelpers.Error(this, ex);
        }
    }

    private void Discover_Click(object sender, RoutedEventArgs e) => DiscoverBackups();

    private void Configure_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.HasTenant)
        {
            WindowHelpers.Info(this, UiText.T("OpenTenantRequired"));
            return;
        }

        var settings = _services.Settings.LoadExternalBackupSettings(TenantPath);
        var setup = new ExternalBackupSetupWindow(_services.ExternalBackup.DetectDestinations(), settings)
        {
            Owner = this
        };
        // A cancelled dialog, or one confirmed with neither deactivation nor a destination, leaves
        // the settings untouched.
        if (setup.ShowDialog() != true || (!setup.DeactivateRequested && string.IsNullOrWhiteSpace(setup.SelectedDestinationPath)))
        {
            return;
        }

        try
        {
            // Deactivation takes precedence over any selected destination path.
            if (setup.DeactivateRequested)
                _services.ExternalBackup.Disable(TenantPath);
            else
                _services.ExternalBackup.Configure(TenantPath, setup.SelectedDestinationPath);
            RefreshAll();
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex);
        }
    }

    private void Disable_Click(object sender, RoutedEventArgs e)
    {
        // Unlike Configure, this returns silently when no tenant is open.
        if (!_services.HasTenant)
        {
            return;
        }

        if (!WindowHelpers.Confirm(this, UiText.T("ExternalBackupDisableConfirm")))
        {
            return;
        }

        try
        {
            _services.ExternalBackup.Disable(TenantPath);
            RefreshAll();
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex);
        }
    }

    private async void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        if (!_services.HasTenant || _services.IsReadOnly)
        {
            return;
        }

        // The button stays disabled while the backup runs so a second backup cannot be started
        // meanwhile.
        BackupNowButton.IsEnabled = false;
        OperationText.Text = UiText.T("ExternalBackupCreating");
        try
        {
            // The path is read on the UI thread and the captured string is handed to the
            // background task.
            var tenantPath = TenantPath;
            var result = await System.Threading.Tasks.Task.Run(() =>
                _services.ExternalBackup.CreateBackup(tenantPath, DateTimeOffset.Now));
            // Success with a null BackupPath means the service reported that no backup was
            // required, while failure shows the service's error message.
            OperationText.Text = result.Succeeded
                ? result.BackupPath == null
                    ? UiText.T("ExternalBackupNotRequired")
                    : AppText.Format("ExternalBackupCreatedPath", result.BackupPath)
                : AppText.Format("ExternalBackupFailedMessage", result.ErrorMessage!);
            RefreshAll();
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex);
        }
        finally
        {
            BackupNowButton.IsEnabled = true;
        }
    }

    private void RestoreSelected_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedBackup is not { } backup)
        {
            WindowHelpers.Info(this, UiText.T("ExternalBackupSelectRequired"));
            return;
        }

        // The timestamp uses the invariant culture, so the default file name has the same digit
        // layout whatever the UI culture is.
        var fileName = AppText.Format("TenantRestoreDefaultFileName",
            DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture));
        var targetPath = WindowHelpers.ChooseSaveFile(this,
            UiText.T("TenantDatabaseSaveFilter"),
            fileName);
        // Null means the user cancelled the save dialog.
        if (targetPath == null)
        {
            return;
        }

        try
        {
            // The restore writes to the chosen path; a non-null rollback is a safety copy, and its
            // path is added to the completion message.
            var restored = BackupService.RestoreBackupPackage(backup.BackupPath, targetPath, out var rollback);
            var message = AppText.Format("ExternalBackupRestoreCompleted", restored);
            if (rollback is not null)
            {
                message += "\n\n" + AppText.Format("BackupRestoreSafetyCopyCreated", rollback);
            }

            WindowHelpers.Info(this, message);
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex);
        }
    }
}
