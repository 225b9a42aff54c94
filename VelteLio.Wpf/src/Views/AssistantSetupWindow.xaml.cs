/*
 * Lets the user set up the local assistant model: when the model files are missing it downloads
 * and then loads them, and when they are present it can load the model or delete the files. Each
 * time the window is loaded it checks whether the files are installed and picks one of two modes.
 * Primary_Click then either closes after a finished download, loads the installed model, or asks
 * once for hardware confirmation and downloads. Before each long operation a fresh
 * CancellationTokenSource replaces the old one, and closing the window cancels it. The _busy flag,
 * set through SetBusy, makes the click handlers and Escape ignore input while work runs.
 */
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelteLio.Wpf.Views;

public partial class AssistantSetupWindow : Window
{
    /// <summary>
    /// Runs just before the model files are deleted in Deactivate_Click; when the caller passes
    /// null it unloads the shared runtime instance.
    /// </summary>
    private readonly Action _beforeModelDeletion;
    /// <summary>
    /// Replaced by ReplaceToken before each load or download, so only the latest operation holds a
    /// live token; cancelled on Closing and Closed, and disposed on Closed.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True only between SetBusy(true) and SetBusy(false); the click handlers and Window_KeyDown
    /// check it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Once true, the primary button has been relabelled Close and a click on it closes the window.
    /// </summary>
    private bool _downloadCompleted;
    /// <summary>
    /// Remembers that the hardware dialog was accepted, so retrying after a failed or cancelled
    /// download does not ask again.
    /// </summary>
    private bool _setupConfirmed;
    /// <summary>
    /// Set in installed mode; together with the files still being present it sends the primary
    /// click to loading instead of downloading.
    /// </summary>
    private bool _installedMode;
    private AssistantModelDownloadPlan? _downloadPlan;
    /// <summary>
    /// Cached by both configure methods so Primary_Click can reuse it without a second evaluation.
    /// </summary>
    private AssistantHardwareAssessment? _hardwareAssessment;

    public AssistantSetupWindow(AppServices services, Action? beforeModelDeletion = null)
    {
        InitializeComponent();
        // Default deletion hook: unload the shared runtime before its files are removed.
        _beforeModelDeletion = beforeModelDeletion ?? (() => AssistantRuntimeService.Instance.Unload());
        ApplyLocalizedText();
        // The mode is chosen from the install state each time Loaded fires, not once in the
        // constructor.
        Loaded += (_, _) => ConfigureCurrentMode();
        // Cancelling on Closing lets a running download or load end with
        // OperationCanceledException.
        Closing += (_, _) => _cts?.Cancel();
        Closed += (_, _) =>
        {
            _cts?.Cancel();
            _cts?.Dispose();
        };
    }

    private void ApplyLocalizedText()
    {
        Title = UiText.T("AssistantSetupMenu");
        DeactivateButton.Content = UiText.T("AssistantSetupDisable");
        CloseButton.Content = UiText.T("Close");
        PrivacyText.Text = UiText.T("AssistantSetupPrivacy");
    }

    private void ConfigureCurrentMode()
    {
        if (AssistantModelFiles.AreInstalled)
        {
            ConfigureInstalledMode();
        }
        else
        {
            ConfigureDownloadMode();
        }
    }

    /// <summary>
    /// In installed mode the primary button loads the model, and it is disabled when the runtime
    /// reports a model already loaded.
    /// </summary>
    private void ConfigureInstalledMode()
    {
        _installedMode = true;
        _downloadCompleted = false;
        HeadlineText.Text = UiText.T("AssistantSetupConfiguredTitle");
        DescriptionText.Text = UiText.T("AssistantSetupConfiguredDescription");
        var hardware = AssistantHardwareAssessment.Evaluate(AssistantModelFiles.ModelDirectory);
        _hardwareAssessment = hardware;
        ConfigureHardwarePresentation(hardware);
        DeactivateButton.Visibility = Visibility.Visible;
        PrimaryButton.Content = UiText.T("AssistantSetupLoadLargeModel");
        Progress.Visibility = Visibility.Collapsed;

        if (AssistantRuntimeService.Instance.TryGetLoadedRuntime(out var loaded) && loaded is not null)
        {
            ModelStatusText.Text = BuildLoadedModelText(loaded);
            StatusText.Text = UiText.T("AssistantSetupLargeAlreadyLoaded");
            PrimaryButton.IsEnabled = false;
        }
        else
        {
            ModelStatusText.Text = UiText.T("AssistantSetupNoModelLoaded");
            StatusText.Text = UiText.T("AssistantSetupApplyLoadsImmediately");
            PrimaryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Resets the progress bar to 0 and builds a new download plan from the planner.
    /// </summary>
    private void ConfigureDownloadMode()
    {
        _installedMode = false;
        _downloadPlan = AssistantModelDownloadPlanner.Create();
        HeadlineText.Text = UiText.T("AssistantSetupMenu");
        DescriptionText.Text = UiText.T("AssistantSetupDownloadDescription");
        var hardware = AssistantHardwareAssessment.Evaluate(AssistantModelFiles.ModelDirectory);
        _hardwareAssessment = hardware;
        ConfigureHardwarePresentation(hardware);
        ModelStatusText.Text = UiText.T("AssistantSetupRequiredComponents");
        DeactivateButton.Visibility = Visibility.Collapsed;
        StatusText.Text = UiText.T("AssistantSetupReady");
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
        PrimaryButton.Content = UiText.T("AssistantSetupAction");
        PrimaryButton.IsEnabled = true;
    }

    /// <summary>
    /// The checks run in a fixed order: ignore while busy, close after a completed download, load
    /// when installed, and otherwise confirm the hardware and download.
    /// </summary>
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        if (_downloadCompleted)
        {
            Close();
            return;
        }

        // Both conditions must hold; if the files are gone while the window is in installed mode,
        // the click falls through to the download path.
        if (_installedMode && AssistantModelFiles.AreInstalled)
        {
            await LoadLargeModelAsync();
            return;
        }

        if (!_setupConfirmed)
        {
            // Falls back to a fresh evaluation when no assessment was cached.
            var hardware = _hardwareAssessment
                ?? AssistantHardwareAssessment.Evaluate(AssistantModelFiles.ModelDirectory);
            if (!ConfirmSetupForHardware(hardware))
            {
                return;
            }

            _setupConfirmed = true;
        }

        await DownloadModelsAsync();
    }

    private async Task LoadLargeModelAsync()
    {
        SetBusy(true);
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = true;
        StatusText.Text = UiText.T("AssistantViewStarting");
        // Cancels any earlier operation and issues a new token for this load.
        ReplaceToken();

        try
        {
            // Progress<T> captures the UI synchronization context when it is created here, so
            // status messages are written on the UI thread.
            var progress = new Progress<string>(message =>
            {
                AppLog.Debug("WPF Local AI setup runtime: " + message);
                StatusText.Text = message;
            });
            var runtime = await AssistantRuntimeService.Instance.EnsureLoadedAsync(
                AppContext.BaseDirectory,
                UiText.CurrentLanguage,
                progress,
                _cts!.Token);
            ModelStatusText.Text = BuildLoadedModelText(runtime);
            var result = BuildModelLoadResult(runtime);
            StatusText.Text = result;
            WindowHelpers.Info(this, result, UiText.T("AssistantSetupModelLoadedTitle"));
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = UiText.T("AssistantSetupLoadingCancelled");
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not load WPF Local AI L model.", ex);
            var message = AssistantLoadPresentation.Message(ex);
            StatusText.Text = message;
            WindowHelpers.Warning(this, message, Title);
        }
        finally
        {
            Progress.IsIndeterminate = false;
            Progress.Visibility = Visibility.Collapsed;
            SetBusy(false);
            // Runs after SetBusy(false), so the button stays disabled once a model is loaded and
            // is enabled again only if loading failed or was cancelled.
            PrimaryButton.IsEnabled = !AssistantRuntimeService.Instance.IsLoaded;
        }
    }

    private async Task DownloadModelsAsync()
    {
        // Reuses the plan from download mode, or creates one if none exists yet.
        _downloadPlan ??= AssistantModelDownloadPlanner.Create();
        SetBusy(true);
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
        ReplaceToken();

        try
        {
            AppLog.Info("WPF Local AI setup download started: L chat model plus embedding; target=" + AssistantModelFiles.ModelDirectory);
            using var downloader = new AssistantModelDownloadService();
            var progress = new Progress<AssistantModelDownloadProgress>(UpdateDownloadProgress);
            await downloader.DownloadAsync(_downloadPlan, progress, _cts!.Token);
            // A download that returns without leaving the installed files behind is turned into an
            // IOException; that lands in the general catch and shows the generic failure text.
            if (!AssistantModelFiles.AreInstalled)
            {
                throw new IOException(UiText.T("AssistantSetupErrorDownloadedModelsMissing"));
            }

            // After the files are downloaded, the runtime is loaded at once with an indeterminate
            // bar, and only then is the setup marked complete.
            Progress.IsIndeterminate = true;
            StatusText.Text = UiText.T("AssistantSetupFinishing");
            var loadProgress = new Progress<string>(message => StatusText.Text = message);
            await AssistantRuntimeService.Instance.EnsureLoadedAsync(
                AppContext.BaseDirectory,
                UiText.CurrentLanguage,
                loadProgress,
                _cts!.Token);
            _downloadCompleted = true;
            Progress.IsIndeterminate = false;
            Progress.Value = 100;
            StatusText.Text = UiText.T("AssistantSetupCompleted");
            PrimaryButton.Content = UiText.T("Close");
            PrimaryButton.IsEnabled = true;
            AppLog.Info("WPF Local AI setup download completed successfully with L-only model layout.");
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = UiText.T("AssistantSetupDownloadCancelled");
        }
        catch (Exception ex)
        {
            AppLog.Error("WPF Local AI setup download failed.", ex);
            // Download and load exceptions each get their own user message; any other exception
            // shows the generic download-failed text.
            var message = ex is AssistantModelDownloadException
                ? AssistantModelDownloadPresentation.Message(ex)
                : ex is AssistantLoadException
                    ? AssistantLoadPresentation.Message(ex)
                : UiText.T("AssistantSetupDownloadFailed");
            StatusText.Text = message;
            WindowHelpers.Warning(this, message, Title);
        }
        finally
        {
            SetBusy(false);
            if (!_downloadCompleted)
            {
                PrimaryButton.IsEnabled = true;
            }
        }
    }

    private void UpdateDownloadProgress(AssistantModelDownloadProgress value)
    {
        if (value.TotalBytes is > 0)
        {
            // Progress is spread evenly across the files, with FileNumber counted from 1: with
            // FileCount 2, FileNumber 2 and Percentage 50, the result is (100 + 50) / 2 = 75.
            // Math.Max prevents division by a zero file count, and Clamp keeps the value between 0
            // and 100.
            var percent = Math.Clamp((((value.FileNumber - 1) * 100) + value.Percentage) / Math.Max(value.FileCount, 1), 0, 100);
            Progress.IsIndeterminate = false;
            Progress.Value = percent;
            StatusText.Text = AppText.Format("AssistantSetupProgressPercent", percent);
        }
        else
        {
            // Used when the total size is unknown or zero, since no percentage can be computed.
            Progress.IsIndeterminate = true;
            StatusText.Text = UiText.T("AssistantSetupProgress");
        }
    }

    /// <summary>
    /// Asks for confirmation, runs the deletion hook, deletes the installed models, then closes
    /// with DialogResult true.
    /// </summary>
    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var confirmation = UiText.T("AssistantSetupDisableConfirm");
        if (!WindowHelpers.Confirm(this, confirmation, Title))
        {
            return;
        }

        try
        {
            _beforeModelDeletion();
            AssistantModelFiles.DeleteInstalledModels();
            AppLog.Info("WPF Local AI Assistant was disabled and local GGUF files were removed.");
            DialogResult = true;
            Close();
        }
        catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Error("WPF Local AI Assistant could not be disabled.", ex);
            WindowHelpers.Warning(this, UiText.T("AssistantSetupDisableFailed"), Title);
        }
    }

    private bool ConfirmSetupForHardware(AssistantHardwareAssessment hardware)
    {
        // Good gets the normal prompt, Limited gets the limited prompt, and every other rating
        // falls to the very-limited prompt.
        var message = hardware.SetupRating switch
        {
            AssistantHardwareRating.Good => UiText.T("AssistantSetupConfirmNormal"),
            AssistantHardwareRating.Limited => UiText.T("AssistantSetupConfirmLimited"),
            _ => UiText.T("AssistantSetupConfirmVeryLimited"),
        };
        var icon = hardware.SetupRating == AssistantHardwareRating.Good
            ? MessageBoxImage.Question
            : MessageBoxImage.Warning;

        // No is the default button, so pressing Enter declines the setup.
        return ThemeMessageBox.Show(
            this,
            message,
            UiText.T("AssistantSetupHardwareConfirmTitle"),
            MessageBoxButton.YesNo,
            icon,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Fills the hardware summary and the technical details, and always starts with the details
    /// collapsed.
    /// </summary>
    private void ConfigureHardwarePresentation(AssistantHardwareAssessment hardware)
    {
        HardwareText.Text = BuildFriendlyHardwareSummary(hardware);
        var brush = hardware.SetupRating switch
        {
            AssistantHardwareRating.Good => "SuccessBrush",
            AssistantHardwareRating.Limited => "WarningBrush",
            _ => "ErrorBrush",
        };
        // A resource reference, not a fixed brush, so the colour follows the current value of the
        // named brush resource.
        HardwareText.SetResourceReference(TextBlock.ForegroundProperty, brush);

        TechnicalDetailsText.Text = BuildTechnicalHardwareDetails(hardware);
        TechnicalDetailsText.Visibility = Visibility.Collapsed;
        TechnicalDetailsButton.Content = TechnicalDetailsToggleText(false);
    }

    /// <summary>
    /// The first matching check wins, so the order matters. A good overall rating with a setup
    /// rating that is not good means no recommended GPU. Low free memory is reported before the
    /// general below-minimum case, and CPU is the fallback.
    /// </summary>
    private string BuildFriendlyHardwareSummary(AssistantHardwareAssessment hardware)
    {
        if (hardware.SetupRating == AssistantHardwareRating.Good)
        {
            return UiText.T("AssistantSetupHardwareGood");
        }

        if (hardware.Rating == AssistantHardwareRating.Good)
        {
            return UiText.T("AssistantSetupHardwareNoRecommendedGpu");
        }

        if (hardware.Reasons.Contains("AvailableRamBelowMinimum", StringComparer.Ordinal))
        {
            return UiText.T("AssistantSetupHardwareLowFreeMemory");
        }

        if (hardware.Rating == AssistantHardwareRating.Poor)
        {
            return UiText.T("AssistantSetupHardwareBelowMinimum");
        }

        if (hardware.Reasons.Contains("RamBelowRecommended", StringComparer.Ordinal)
            || hardware.Reasons.Contains("AvailableRamBelowRecommended", StringComparer.Ordinal))
        {
            return UiText.T("AssistantSetupHardwareRamBelowRecommended");
        }

        return UiText.T("AssistantSetupHardwareCpuBelowRecommended");
    }

    private string BuildTechnicalHardwareDetails(AssistantHardwareAssessment hardware)
    {
        var total = FormatBytes((long)hardware.TotalMemoryBytes);
        var available = FormatBytes((long)hardware.AvailableMemoryBytes);
        // With no adapter name the text says there is no dedicated GPU; the VRAM size is added
        // only when it is greater than zero.
        var gpu = string.IsNullOrWhiteSpace(hardware.Gpu.AdapterName)
            ? UiText.T("AssistantHardwareNoDedicatedGpu")
            : hardware.Gpu.DedicatedVideoMemoryBytes > 0
                ? hardware.Gpu.AdapterName + " (" + FormatBytes((long)hardware.Gpu.DedicatedVideoMemoryBytes) + " VRAM)"
                : hardware.Gpu.AdapterName;
        // A Limited setup rating with a Good overall rating gets the no-GPU assessment text.
        var assessment = hardware.SetupRating switch
        {
            AssistantHardwareRating.Good => UiText.T("AssistantSetupAssessmentGood"),
            AssistantHardwareRating.Limited => hardware.Rating == AssistantHardwareRating.Good
                ? UiText.T("AssistantSetupAssessmentNoGpu")
                : UiText.T("AssistantSetupAssessmentLimited"),
            _ => UiText.T("AssistantSetupAssessmentBelowMinimum"),
        };
        var limitsTitle = UiText.T("AssistantSetupMinimumRequirements");
        // One line lists CPU thread count, total and free RAM, and GPU, then the assessment, a
        // blank line, and the minimum-requirements heading.
        return $"{UiText.T("AssistantSetupDetectedHardwarePrefix")}CPU {hardware.LogicalProcessorCount} · RAM {total} · {UiText.T("AssistantSetupFree")} {available} · GPU {gpu}\n{assessment}\n\n{limitsTitle}";
    }

    private void TechnicalDetails_Click(object sender, RoutedEventArgs e)
    {
        // Toggles on each click: hidden details become visible and visible ones collapse, and the
        // button label follows.
        var showing = TechnicalDetailsText.Visibility != Visibility.Visible;
        TechnicalDetailsText.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
        TechnicalDetailsButton.Content = TechnicalDetailsToggleText(showing);
    }

    private string TechnicalDetailsToggleText(bool showing) => showing
        ? UiText.T("AssistantTechnicalDetailsHide")
        : UiText.T("AssistantTechnicalDetailsShow");

    private string BuildLoadedModelText(VelteLioAssistantRuntime runtime)
    {
        // Shows the GPU name when the runtime uses one, with "GPU" as the fallback when the name
        // is null.
        var hardware = runtime.UsesGpu
            ? "GPU · " + (runtime.GpuName ?? "GPU")
            : "CPU";
        return AppText.Format(
            "AssistantSetupRuntimeSummary",
            runtime.ModelSizeCode,
            hardware);
    }

    private string BuildModelLoadResult(VelteLioAssistantRuntime runtime)
    {
        if (!runtime.UsesGpu)
        {
            return AppText.T("AssistantSetupLargeCpuLoaded");
        }
        return AppText.Format(
            "AssistantSetupLargeGpuLoaded",
            runtime.GpuName ?? "GPU");
    }

    /// <summary>
    /// Turns all three buttons off or on together; setting Cursor to null returns the window to its
    /// normal cursor.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        PrimaryButton.IsEnabled = !busy;
        DeactivateButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    }

    /// <summary>
    /// The previous source is cancelled before disposal, so an operation still holding its token
    /// sees the cancellation.
    /// </summary>
    private void ReplaceToken()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_busy)
        {
            Close();
        }
    }

    /// <summary>
    /// Uses 1024-based units with one decimal place in the UI culture, and French unit letters when
    /// the language is FR; for example 3221225472 bytes gives 3.0 with GB. Values under 1024 are
    /// shown as whole bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        var french = UiText.CurrentLanguage == VelteLio.Domain.CustomerLanguage.FR;
        if (bytes >= 1024L * 1024L * 1024L)
        {
            return (bytes / 1024d / 1024d / 1024d).ToString("0.0", UiText.Culture) + " " + (french ? "Go" : "GB");
        }
        if (bytes >= 1024L * 1024L)
        {
            return (bytes / 1024d / 1024d).ToString("0.0", UiText.Culture) + " " + (french ? "Mo" : "MB");
        }
        if (bytes >= 1024L)
        {
            return (bytes / 1024d).ToString("0.0", UiText.Culture) + " " + (french ? "Ko" : "KB");
        }
        return $"{bytes} {(french ? "o" : "B")}";
    }
}
