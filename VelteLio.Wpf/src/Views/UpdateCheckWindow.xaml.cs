/*
 * Checks for a newer release and a newer major version, and offers to open, download or install
 * either one. The check runs when the window loads and on Retry, and its outcome is kept in
 * _result for the click handlers. Installing downloads the setup with progress shown, checks its
 * signature, asks the user to confirm, then starts a silent setup and shuts the application down.
 * _download is set only while a download runs. It blocks a second install, and both Cancel and
 * closing the window cancel it. In UI test runs, the URLs are written to export files and nothing
 * is launched.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Updates;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Shows whether a newer release (and a newer major version, a license upgrade) exists.
/// </summary>
public partial class UpdateCheckWindow
{
    private readonly UpdateCheckService _service;
    /// <summary>
    /// Holds the last check outcome. It is null when the service threw, and Render treats that the
    /// same as a Failed status.
    /// </summary>
    private UpdateCheckResult? _result;
    /// <summary>
    /// Not null only while InstallAsync is downloading. InstallUpdate_Click checks it to refuse a
    /// second download while one is running.
    /// </summary>
    private CancellationTokenSource? _download;

    public UpdateCheckWindow(UpdateCheckService service)
    {
        InitializeComponent();
        _service = service;
        CurrentVersionText.Text = string.Format(UiText.Culture, UiText.T("UpdateCheckInstalledVersion"), ProductInfo.Version);
        Loaded += async (_, _) => await CheckAsync();
        // Closing the window cancels a running download, so InstallAsync takes its cancellation
        // path and returns.
        Closing += (_, _) => _download?.Cancel();
    }

    private async Task CheckAsync()
    {
        // Both panels are hidden first so that a retry never leaves panels showing from the
        // previous result.
        RetryButton.IsEnabled = false;
        UpdatePanel.Visibility = Visibility.Collapsed;
        UpgradePanel.Visibility = Visibility.Collapsed;
        StatusText.Text = UiText.T("UpdateCheckChecking");
        try
        {
            _result = await _service.CheckAsync(ProductInfo.Version);
        }
        catch (Exception ex)
        {
            AppLog.Error("Update check failed unexpectedly.", ex);
            _result = null;
        }

        Render();
        RetryButton.IsEnabled = true;
    }

    private void Render()
    {
        // A thrown check and a Failed status share this branch. The service's error message is
        // used when there is one, and the generic failure text otherwise.
        if (_result is null || _result.Status == UpdateCheckStatus.Failed)
        {
            StatusText.Text = _result?.ErrorMessage ?? UiText.T("UpdateCheckFailed");
            return;
        }

        StatusText.Text = _result.Status == UpdateCheckStatus.UpdateAvailable
            ? UiText.T("UpdateCheckUpdateAvailable")
            : UiText.T("UpdateCheckUpToDate");

        if (_result.Update is { } update)
        {
            UpdateText.Text = string.Format(UiText.Culture, UiText.T("UpdateCheckUpdateVersion"),
                update.Version, DateSuffix(update));
            ShowNotes(UpdateNotesText, update.ReleaseNotes);
            // When SetupFileNameFor returns null, the install button is hidden and only the
            // browser download is offered.
            InstallUpdateButton.Visibility = UpdateInstallerDownloader.SetupFileNameFor(update.DownloadUrl) is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            UpdatePanel.Visibility = Visibility.Visible;
        }

        if (_result.Upgrade is { } upgrade)
        {
            UpgradeText.Text = string.Format(UiText.Culture, UiText.T("UpdateCheckUpgradeVersion"),
                upgrade.Version.Major, upgrade.Version, DateSuffix(upgrade));
            // The arguments are the target major and the installed major. For example, a 5.1
            // upgrade offered to a 4.x install passes 5 and 4.
            UpgradeLicenseText.Text = string.Format(UiText.Culture, UiText.T("UpdateCheckUpgradeLicense"),
                upgrade.Version.Major, _result.CurrentVersion.Major);
            ShowNotes(UpgradeNotesText, upgrade.ReleaseNotes);
            UpgradePanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Without a release date the suffix is empty, so the format placeholder adds nothing.
    /// </summary>
    private static string DateSuffix(ReleaseFeedEntry entry) =>
        entry.ReleaseDate is null
            ? string.Empty
            : string.Format(UiText.Culture, UiText.T("UpdateCheckReleaseDateSuffix"), entry.ReleaseDate);

    private static void ShowNotes(System.Windows.Controls.TextBlock target, string? notes)
    {
        target.Text = notes ?? string.Empty;
        // Notes are hidden only when they are null. Empty notes still leave the block visible.
        target.Visibility = notes is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void DownloadUpdate_Click(object sender, RoutedEventArgs e) => OpenDownload(_result?.Update);

    private void DownloadUpgrade_Click(object sender, RoutedEventArgs e) => OpenDownload(_result?.Upgrade);

    private void OpenDownload(ReleaseFeedEntry? entry)
    {
        if (entry is null)
        {
            return;
        }

        AppLog.Info($"Opening update download. Version={entry.Version}, Url={entry.DownloadUrl}");
        if (UiTestRuntime.IsEnabled)
        {
            File.WriteAllText(UiTestRuntime.GetExportFile("opened-download-url.txt"), entry.DownloadUrl.AbsoluteUri);
            return;
        }

        try
        {
            // UseShellExecute lets the URL open in the default handler. A failure is shown as an
            // error dialog and is not rethrown.
            Process.Start(new ProcessStartInfo(entry.DownloadUrl.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            WindowHelpers.Error(this, ex, UiText.T("UpdateCheckTitle"));
        }
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The click is ignored when there is no update or when a download is already running.
        if (_result?.Update is not { } update || _download is not null)
        {
            return;
        }

        try
        {
            await InstallAsync(update);
        }
        catch (Exception ex)
        {
            AppLog.Error("Update installation could not be started.", ex);
            WindowHelpers.Error(this, ex, UiText.T("UpdateCheckTitle"));
        }
    }

    private async Task InstallAsync(ReleaseFeedEntry update)
    {
        AppLog.Info($"Update install requested. Version={update.Version}, Url={update.DownloadUrl}");
        if (UiTestRuntime.IsEnabled)
        {
            File.WriteAllText(UiTestRuntime.GetExportFile("requested-install-url.txt"), update.DownloadUrl.AbsoluteUri);
            return;
        }

        _download = new CancellationTokenSource();
        SetDownloading(true);
        string setupPath;
        try
        {
            // The Progress instance is created on the UI thread, so callbacks update controls
            // there. A null fraction switches the bar to indeterminate. A fraction of 0.42 sets
            // the bar to 42 and shows 42 percent.
            var progress = new Progress<double?>(fraction =>
            {
                DownloadProgress.IsIndeterminate = fraction is null;
                if (fraction is { } value)
                {
                    DownloadProgress.Value = value * 100;
                }

                DownloadProgressText.Text = fraction is null
                    ? UiText.T("UpdateCheckDownloading")
                    : string.Format(UiText.Culture, UiText.T("UpdateCheckDownloadingPercent"), fraction.Value * 100);
            });
            setupPath = await new UpdateInstallerDownloader().DownloadAsync(update.DownloadUrl, progress, _download.Token);
        }
        catch (OperationCanceledException)
        {
            AppLog.Info("Update download cancelled.");
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            AppLog.Warning($"Update download failed. Url={update.DownloadUrl}, Error={ex.GetType().Name}: {ex.Message}");
            WindowHelpers.Warning(this, UiText.T("UpdateCheckDownloadFailed"), UiText.T("UpdateCheckTitle"));
            return;
        }
        finally
        {
            // This runs after success, cancellation and failure alike. It clears _download so
            // another install can start and restores the buttons.
            _download.Dispose();
            _download = null;
            SetDownloading(false);
        }

        // The setup is run only if its signature names the expected signer. A rejected file is
        // deleted and reported as an error.
        if (!UpdateInstallerSignature.IsSignedBy(setupPath, UpdateInstallerSignature.ExpectedSignerName, out var rejection))
        {
            AppLog.Warning($"Downloaded setup rejected. File={Path.GetFileName(setupPath)}, Reason={rejection}");
            TryDelete(setupPath);
            WindowHelpers.Error(this, new InvalidOperationException(UiText.T("UpdateCheckSignatureInvalid")), UiText.T("UpdateCheckTitle"));
            return;
        }

        // If the user declines, the method returns and the downloaded setup stays on disk.
        if (!WindowHelpers.Confirm(this, string.Format(UiText.Culture, UiText.T("UpdateCheckInstallConfirm"), update.Version), UiText.T("UpdateCheckTitle")))
        {
            return;
        }

        var logPath = Path.Combine(Path.GetTempPath(), "VelteLio-Update.log");
        AppLog.Warning($"Starting update setup and exiting. File={Path.GetFileName(setupPath)}, Version={update.Version}");
        // The setup runs silently, without a restart, relaunches the app and logs to the temp
        // folder. The application shuts down right after starting it.
        Process.Start(new ProcessStartInfo(setupPath)
        {
            Arguments = $"/SILENT /NORESTART /RELAUNCH /LOG=\"{logPath}\"",
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(setupPath)
        });
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// While downloading, the install, download and retry buttons are disabled. Turning it off
    /// resets the bar to 0 and clears the text.
    /// </summary>
    private void SetDownloading(bool downloading)
    {
        DownloadProgressPanel.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        DownloadProgress.IsIndeterminate = downloading;
        DownloadProgress.Value = 0;
        DownloadProgressText.Text = downloading ? UiText.T("UpdateCheckDownloading") : string.Empty;
        InstallUpdateButton.IsEnabled = !downloading;
        DownloadUpdateButton.IsEnabled = !downloading;
        RetryButton.IsEnabled = !downloading;
    }

    private void CancelDownload_Click(object sender, RoutedEventArgs e) => _download?.Cancel();

    /// <summary>
    /// A failed delete is only logged. Exceptions other than IO and access errors still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warning($"Could not delete rejected setup {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    /// <summary>
    /// This handler is async void, so catching here stops a failed retry from reaching the
    /// dispatcher unhandled.
    /// </summary>
    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await CheckAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Update check retry failed.", ex);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
