/*
 * A WPF control that runs a chat against a local language-model runtime held by the shared
 * AssistantRuntimeService, and opens the user manual when a transcript citation is clicked. The
 * constructor and the Loaded handler call RefreshData, which switches panels on whether the model
 * files are installed; Loaded then runs InitializeRuntimeAsync to load the runtime and post a
 * ready message. SendQuestionAsync appends the question and a status placeholder to _messages,
 * streams partial answers into that last entry, and then replaces it with the final answer or a
 * cancellation or failure note. Each change to _messages is followed by RenderConversation, which
 * hands the whole list to the Transcript control. Startup and requests share one
 * CancellationTokenSource, which is replaced before each operation, and _busy and _initializing
 * block re-entry.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using VelteLio.Application.Services;
using VelteLio.Application.Services.Assistant;
using VelteLio.Wpf.Infrastructure;
using VelteLio.Wpf.Services;

namespace VelteLio.Wpf.Views;

/// <summary>
/// Offline WPF manual-answering workspace backed by the local LLM runtime.
/// </summary>
public partial class AssistantView : UserControl, IRefreshableView, IDisposable
{
    private readonly AppServices _services;
    /// <summary>
    /// Transcript in display order. Code rewrites placeholders in place through _messages[^1], so
    /// the last entry is the one being streamed or rewritten. The list is also the source of the
    /// history sent with each question.
    /// </summary>
    private readonly List<AssistantTranscriptMessage> _messages = [];
    /// <summary>
    /// Cancelled and replaced by ReplaceOperationToken before each startup or request. Dispose and
    /// PrepareForModelDeletion also cancel it.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Null means no usable runtime. SetBusy keeps the composer disabled while this is null.
    /// </summary>
    private VelteLioAssistantRuntime? _runtime;
    /// <summary>
    /// Set only through SetBusy. It is also true during startup, because InitializeRuntimeAsync
    /// calls SetBusy(true, ...).
    /// </summary>
    private bool _busy;
    private bool _initializing;
    private bool _disposed;
    private bool _detached;
    /// <summary>
    /// Time taken by the last completed answer, appended to the ready status text. New chat and
    /// model deletion clear it.
    /// </summary>
    private TimeSpan? _lastAnswerDuration;

    internal event EventHandler? DetachRequested;
    internal event EventHandler? AvailabilityChanged;

    /// <summary>
    /// RefreshData runs before the control is loaded so the correct panels show at once. Loading
    /// the runtime waits for the Loaded event.
    /// </summary>
    public AssistantView(AppServices services)
    {
        InitializeComponent();
        _services = services;
        Transcript.ManualCitationRequested += OpenManualAt;
        Loaded += AssistantView_Loaded;
        ApplyLocalizedText();
        RenderConversation();
        RefreshData();
    }

    internal bool IsBusy => _busy || _initializing;

    internal void SetDetachedMode(bool detached)
    {
        _detached = detached;
        UpdateActionButtons();
    }

    /// <summary>
    /// When detached, the header actions are collapsed. Otherwise Detach shows if the model files
    /// are installed and Setup shows if they are not.
    /// </summary>
    private void UpdateActionButtons()
    {
        var installed = AssistantModelFiles.AreInstalled;
        HeaderActionsPanel.Visibility = _detached ? Visibility.Collapsed : Visibility.Visible;
        DetachButton.Visibility = !_detached && installed ? Visibility.Visible : Visibility.Collapsed;
        SetupButton.Visibility = !_detached && !installed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Re-reads the install state on every call, so the host can call it again after language or
    /// setup changes. Disposed views ignore it.
    /// </summary>
    public void RefreshData()
    {
        if (_disposed)
            return;

        ApplyLocalizedText();
        var installed = AssistantModelFiles.AreInstalled;
        UpdateActionButtons();
        ChatGroup.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        StatusPanel.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        ComposerPanel.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        UnavailablePanel.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
        DetachButton.IsEnabled = installed;

        // With no model files, the runtime reference is dropped and any running operation is
        // cancelled, so its cancellation handler unwinds it.
        if (!installed)
        {
            _runtime = null;
            _operationCts?.Cancel();
            SetBusy(false, UiText.T("ErrorAssistantNotConfigured"));
            return;
        }

        // If the service already holds a loaded runtime, the view adopts it without starting a new
        // load.
        if (AssistantRuntimeService.Instance.TryGetLoadedRuntime(out var loaded)
            && loaded is not null)
        {
            _runtime = loaded;
            // EnsureReadyConversation adds messages only to an empty transcript, so the view
            // re-renders only when messages were added.
            if (EnsureReadyConversation())
                RenderConversation();
            StatusText.Text = BuildReadyStatus(loaded);
            EnableComposer(!_busy && !_initializing);
        }
        else if (!_initializing)
        {
            StatusText.Text = UiText.T("AssistantViewReadyOnOpen");
        }
    }

    private async void AssistantView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        RefreshData();
        if (AssistantModelFiles.AreInstalled)
            await InitializeRuntimeAsync();
    }

    private async Task InitializeRuntimeAsync()
    {
        // Re-entry guard: a second call during startup or a request returns without doing
        // anything.
        if (_disposed || _initializing || _busy)
            return;
        if (!AssistantModelFiles.AreInstalled)
        {
            RefreshData();
            return;
        }
        // Nothing to do if this view already has a runtime and the service still reports it
        // loaded.
        if (_runtime is not null && AssistantRuntimeService.Instance.IsLoaded)
            return;

        _initializing = true;
        var hardware = AssistantHardwareAssessment.Evaluate(AssistantModelFiles.ModelDirectory);
        // The hardware warning and the preparing placeholder are seeded only into an empty
        // transcript. Re-initializing after a failure therefore does not repeat them.
        if (_messages.Count == 0)
        {
            LogHardwareAssessment(hardware);
            if (hardware.ShouldWarn)
                _messages.Add(new AssistantTranscriptMessage(
                    IsUser: false,
                    Markdown: BuildHardwareWarningMarkdown(hardware),
                    IsStatus: true,
                    IsWarning: true,
                    TechnicalDetailsMarkdown: BuildHardwareTechnicalDetailsMarkdown(hardware)));
            _messages.Add(new AssistantTranscriptMessage(
                IsUser: false,
                Markdown: UiText.T("AssistantViewPreparingMarkdown"),
                IsStatus: true));
            RenderConversation();
        }

        SetBusy(true, UiText.T("AssistantViewStarting"));
        ReplaceOperationToken();
        try
        {
            // Progress<T> posts callbacks to the context it was created on, here the UI thread, so
            // StatusText can be set directly.
            var progress = new Progress<string>(message =>
            {
                AppLog.Debug($"WPF Local AI Assistant startup: {message}");
                StatusText.Text = message;
            });
            var runtime = await AssistantRuntimeService.Instance.EnsureLoadedAsync(
                AppContext.BaseDirectory,
                UiText.CurrentLanguage,
                progress,
                _operationCts!.Token);
            // If the view was disposed during the await, it stops without touching the transcript.
            // The finally block still clears _initializing.
            if (_disposed)
                return;
            _runtime = runtime;
            var readyMessage = new AssistantTranscriptMessage(
                IsUser: false,
                Markdown: BuildReadyMessage(hardware.ShouldWarn),
                IsStatus: false,
                IsReady: true);
            // Replaces the preparing placeholder when it is last. For example, [warning,
            // preparing] becomes [warning, ready]. The warning is also a status entry but is kept
            // because it is not last. Otherwise the ready message is appended.
            if (_messages.Count > 0 && _messages[^1].IsStatus)
                _messages[^1] = readyMessage;
            else
                _messages.Add(readyMessage);
            StatusText.Text = BuildReadyStatus(runtime);
            RenderConversation();
            EnableComposer(true);
            QuestionBox.Focus();
        }
        catch (OperationCanceledException)
        {
            if (!_disposed)
                StatusText.Text = UiText.T("AssistantCancelledStatus");
        }
        catch (Exception ex)
        {
            AppLog.Error("WPF Local AI Assistant initialization failed.", ex);
            if (_disposed)
                return;

            // Dropping the runtime makes the next Send retry initialization. The error entry is
            // marked as a status and warning, so history building skips it.
            _runtime = null;
            StatusText.Text = UiText.T("AssistantViewStartFailedStatus");
            _messages.Add(new AssistantTranscriptMessage(
                IsUser: false,
                Markdown: AssistantLoadPresentation.Markdown(ex),
                IsStatus: true,
                IsWarning: true,
                TechnicalDetailsMarkdown: ex is AssistantLoadException load ? load.DiagnosticDetails : ex.Message));
            RenderConversation();
        }
        finally
        {
            // The final SetBusy keeps whatever status the try or catch block wrote. It enables the
            // composer only if _runtime was set.
            _initializing = false;
            if (!_disposed)
                SetBusy(false, StatusText.Text);
        }
    }

    private async void Send_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await SendQuestionAsync();
    }

    /// <summary>
    /// Sends the trimmed question. It returns early when busy, opens setup if no model files exist,
    /// and loads the runtime on demand.
    /// </summary>
    private async Task SendQuestionAsync()
    {
        if (_disposed || _busy)
            return;
        if (!AssistantModelFiles.AreInstalled)
        {
            OpenSetup();
            return;
        }
        if (_runtime is null || !AssistantRuntimeService.Instance.IsLoaded)
        {
            // If startup fails or is already in progress, _runtime stays null and the typed
            // question remains in the box.
            await InitializeRuntimeAsync();
            if (_runtime is null)
                return;
        }
        var question = QuestionBox.Text.Trim();
        if (question.Length == 0)
            return;

        // History is built before the new question and its placeholder are appended. The current
        // question is passed separately rather than inside the history.
        var history = BuildConversationHistoryForRequest();
        QuestionBox.Clear();
        _messages.Add(new AssistantTranscriptMessage(true, question));
        _messages.Add(new AssistantTranscriptMessage(
            IsUser: false,
            Markdown: UiText.T("AssistantViewCheckingManual"),
            IsStatus: true));
        RenderConversation();
        SetBusy(true, UiText.T("AssistantViewSearchingManual"));
        ReplaceOperationToken();

        try
        {
            var progress = new Progress<string>(message =>
            {
                AppLog.Debug($"WPF Local AI Assistant request: {message}");
                StatusText.Text = UiText.T("AssistantViewPreparingAnswer");
            });
            // Progress callbacks are posted, so a partial answer can arrive after the final answer
            // is written. Once this flag is set, such late callbacks are ignored.
            var streamFinalized = false;
            var answerStream = new Progress<string>(markdown =>
            {
                if (_disposed || streamFinalized || string.IsNullOrWhiteSpace(markdown))
                    return;
                if (_messages.Count == 0)
                    return;

                // The first streamed chunk replaces the "checking manual" placeholder. Later
                // chunks replace the previous partial answer. These entries are not statuses.
                _messages[^1] = new AssistantTranscriptMessage(
                    IsUser: false,
                    Markdown: markdown);
                StatusText.Text = UiText.T("AssistantViewCreatingAnswer");
                RenderConversation();
            });
            // Takes the runtime from the service again and stores it, so the request uses whatever
            // the service currently holds. No progress reporting is passed here.
            var currentRuntime = await AssistantRuntimeService.Instance.EnsureLoadedAsync(
                AppContext.BaseDirectory,
                UiText.CurrentLanguage,
                progress: null,
                cancellationToken: _operationCts!.Token);
            _runtime = currentRuntime;
            // The stopwatch covers only the answer call, not runtime loading.
            var timer = Stopwatch.StartNew();
            var answer = await currentRuntime.AnswerAsync(
                question,
                history,
                progress,
                answerStream,
                _operationCts.Token);
            timer.Stop();
            if (_disposed)
                return;
            streamFinalized = true;
            _messages[^1] = new AssistantTranscriptMessage(
                IsUser: false,
                Markdown: answer);
            _lastAnswerDuration = timer.Elapsed;
            StatusText.Text = BuildReadyStatus(currentRuntime);
            RenderConversation();
        }
        catch (OperationCanceledException)
        {
            if (!_disposed)
            {
                // Only a status placeholder is removed. If streaming had started, the last entry
                // is a partial answer, which stays visible with the cancellation note added after
                // it.
                if (_messages.Count > 0 && _messages[^1].IsStatus)
                    _messages.RemoveAt(_messages.Count - 1);
                _messages.Add(new AssistantTranscriptMessage(
                    IsUser: false,
                    Markdown: UiText.T("AssistantViewRequestCancelled"),
                    IsStatus: true));
                StatusText.Text = UiText.T("AssistantCancelledStatus");
                RenderConversation();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("WPF Local AI Assistant request failed.", ex);
            if (!_disposed)
            {
                // Same cleanup as cancellation, but with a failure note. The exception details go
                // only to the log.
                if (_messages.Count > 0 && _messages[^1].IsStatus)
                    _messages.RemoveAt(_messages.Count - 1);
                _messages.Add(new AssistantTranscriptMessage(
                    IsUser: false,
                    Markdown: UiText.T("AssistantViewRequestFailedMessage"),
                    IsStatus: true));
                StatusText.Text = UiText.T("AssistantViewRequestFailedStatus");
                RenderConversation();
            }
        }
        finally
        {
            if (!_disposed)
            {
                SetBusy(false, StatusText.Text);
                QuestionBox.Focus();
            }
        }
    }

    /// <summary>
    /// Pairs each user message with the next assistant message that is not a status, not a warning
    /// and not blank. For example, [ready, Q1, A1, Q2, cancelled-status, Q3, A3] yields (Q1,A1) and
    /// (Q3,A3). The ready message has no pending question, and Q2 is overwritten by Q3. A cancelled
    /// partial answer does count as an answer.
    /// </summary>
    private IReadOnlyList<AssistantConversationTurn> BuildConversationHistoryForRequest()
    {
        var turns = new List<AssistantConversationTurn>();
        AssistantTranscriptMessage? pendingQuestion = null;
        foreach (var message in _messages)
        {
            if (message.IsUser)
            {
                pendingQuestion = message;
                continue;
            }

            if (pendingQuestion is null
                || message.IsStatus
                || message.IsWarning
                || string.IsNullOrWhiteSpace(message.Markdown))
            {
                continue;
            }

            turns.Add(new AssistantConversationTurn(pendingQuestion.Markdown, message.Markdown));
            pendingQuestion = null;
        }

        // Keeps only the most recent MaxHistoryTurns pairs, dropping the oldest.
        return turns.Count <= AssistantConversationContextPolicy.MaxHistoryTurns
            ? turns
            : turns.TakeLast(AssistantConversationContextPolicy.MaxHistoryTurns).ToArray();
    }

    /// <summary>
    /// Ignored while busy, which includes startup. It resets the transcript to a single ready
    /// message, or to a new-chat status message when no runtime is loaded.
    /// </summary>
    private void NewChat_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_busy)
            return;
        _messages.Clear();
        _lastAnswerDuration = null;
        if (_runtime is not null)
            StatusText.Text = BuildReadyStatus(_runtime);
        if (_runtime is not null && AssistantRuntimeService.Instance.IsLoaded)
        {
            // Hardware is re-evaluated only to choose the ready text. Unlike at startup, no
            // warning entry is added.
            var hardware = AssistantHardwareAssessment.Evaluate(AssistantModelFiles.ModelDirectory);
            _messages.Add(new AssistantTranscriptMessage(
                IsUser: false,
                Markdown: BuildReadyMessage(hardware.ShouldWarn),
                IsStatus: false,
                IsReady: true));
        }
        else
        {
            _messages.Add(new AssistantTranscriptMessage(
                IsUser: false,
                Markdown: UiText.T("AssistantViewNewChatMarkdown"),
                IsStatus: true));
        }
        QuestionBox.Clear();
        RenderConversation();
        QuestionBox.Focus();
    }

    private void CancelOperation_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _operationCts?.Cancel();
    }

    /// <summary>
    /// Plain Enter sends. Enter with Shift, Ctrl or Alt is passed through to the TextBox. Marking
    /// the event handled stops the box from also processing the Enter. The send task is started
    /// without waiting for it.
    /// </summary>
    private void QuestionBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter
            || System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)
            || System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)
            || System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))
            return;

        e.Handled = true;
        _ = SendQuestionAsync();
    }

    private void Setup_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenSetup();
    }

    /// <summary>
    /// Shows the setup window modally. Setup may load, unload or delete models, so afterwards the
    /// view re-reads the runtime from the service, refreshes and notifies the host. It restarts
    /// initialization only if files exist and the control is in the visual tree.
    /// </summary>
    internal void OpenSetup()
    {
        var owner = System.Windows.Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;
        // PrepareForModelDeletion is passed to the setup window as a callback.
        var setup = new AssistantSetupWindow(_services, PrepareForModelDeletion)
        {
            Owner = owner
        };
        setup.ShowDialog();
        _runtime = AssistantRuntimeService.Instance.TryGetLoadedRuntime(out var loaded) ? loaded : null;
        RefreshData();
        AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        if (AssistantModelFiles.AreInstalled && IsLoaded)
            _ = InitializeRuntimeAsync();
    }

    private void Detach_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (AssistantModelFiles.AreInstalled)
            DetachRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cancels any operation, clears the transcript and unloads the shared runtime from the
    /// service. This affects every holder of that runtime, not just this view.
    /// </summary>
    internal void PrepareForModelDeletion()
    {
        _operationCts?.Cancel();
        _runtime = null;
        _messages.Clear();
        _lastAnswerDuration = null;
        AssistantRuntimeService.Instance.Unload();
        SetBusy(false, UiText.T("ErrorAssistantNotConfigured"));
        RenderConversation();
    }

    /// <summary>
    /// startChar is the character offset supplied by the transcript citation. Failures to open the
    /// manual are logged rather than raised from the event handler.
    /// </summary>
    private void OpenManualAt(int startChar)
    {
        try
        {
            var owner = System.Windows.Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;
            var manual = new UserManualWindow(startChar, UiText.CurrentLanguage)
            {
                Owner = owner
            };
            manual.ShowDialog();
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not open the WPF user manual from a Local AI citation.", ex);
        }
    }

    /// <summary>
    /// The composer is enabled only when idle, a runtime is present and the files are installed.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        _busy = busy;
        StatusText.Text = status;
        BusyProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CancelOperationButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        EnableComposer(!busy && _runtime is not null && AssistantModelFiles.AreInstalled);
        Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
    }

    /// <summary>
    /// The setup buttons follow _busy rather than the argument, so they stay usable while the
    /// composer is disabled for lack of a runtime.
    /// </summary>
    private void EnableComposer(bool enabled)
    {
        QuestionBox.IsEnabled = enabled;
        SendButton.IsEnabled = enabled;
        NewChatButton.IsEnabled = enabled;
        SetupButton.IsEnabled = !_busy;
        UnavailableSetupButton.IsEnabled = !_busy;
    }

    /// <summary>
    /// Cancelling before disposing makes any operation still holding the old token see
    /// cancellation.
    /// </summary>
    private void ReplaceOperationToken()
    {
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
    }

    private void RenderConversation()
    {
        Transcript.Render(_messages, AssistantTitle(), UiText.T("AssistantViewDescription"));
    }

    private void ApplyLocalizedText()
    {
        TitleText.Text = AssistantTitle();
        SubtitleText.Text = UiText.T("WorkspaceLocalAiAssistantSubtitle");
        ChatGroupHeaderText.Text = AssistantTitle();
        SetupButton.Content = UiText.T("AssistantSetupMenu");
        SetupButton.ToolTip = UiText.T("AssistantSetupMenuTip");
        DetachButtonText.Text = UiText.T("AssistantOpenOwnWindow");
        DetachButton.ToolTip = UiText.T("AssistantOpenOwnWindowTip");
        SendButton.Content = UiText.T("WpfSend");
        NewChatButton.Content = UiText.T("WpfNewChat");
        CancelOperationButton.Content = UiText.T("Cancel");
        ComposerHint.Text = UiText.T("WpfAssistantComposerHint");
        UnavailableTitle.Text = UiText.T("WpfAssistantUnavailable");
        UnavailableText.Text = UiText.T("AssistantNotInstalledEmbedded");
        UnavailableSetupButton.Content = UiText.T("AssistantSetupMenu");
        UpdateActionButtons();
    }

    /// <summary>
    /// Returns true only when it seeded a new transcript. That requires an empty transcript and a
    /// loaded runtime.
    /// </summary>
    private bool EnsureReadyConversation()
    {
        if (_messages.Count > 0
            || _runtime is null
            || !AssistantRuntimeService.Instance.IsLoaded)
        {
            return false;
        }

        var hardware = AssistantHardwareAssessment.Evaluate(AssistantModelFiles.ModelDirectory);
        LogHardwareAssessment(hardware);
        if (hardware.ShouldWarn)
            _messages.Add(new AssistantTranscriptMessage(
                IsUser: false,
                Markdown: BuildHardwareWarningMarkdown(hardware),
                IsStatus: true,
                IsWarning: true,
                TechnicalDetailsMarkdown: BuildHardwareTechnicalDetailsMarkdown(hardware)));
        _messages.Add(new AssistantTranscriptMessage(
            IsUser: false,
            Markdown: BuildReadyMessage(hardware.ShouldWarn),
            IsStatus: false,
            IsReady: true));
        return true;
    }

    /// <summary>
    /// The hint is empty on adequate hardware. Either way it is inserted into the formatted ready
    /// text.
    /// </summary>
    private string BuildReadyMessage(bool slowerHardware)
    {
        var hardwareWarning = slowerHardware
            ? UiText.T("AssistantViewSlowResponseHint")
            : string.Empty;
        return AppText.Format("AssistantViewReadyMarkdown", hardwareWarning);
    }

    private string BuildReadyStatus(VelteLioAssistantRuntime runtime)
    {
        var duration = _lastAnswerDuration is null
            ? string.Empty
            : AppText.Format("AssistantViewResponseTime", _lastAnswerDuration.Value.TotalSeconds);
        return UiText.T("AssistantViewReadyLocal") + duration;
    }

    /// <summary>
    /// The order of checks sets priority. For example, reasons containing both
    /// "CpuBelowRecommended" and "RamBelowMinimum" give the below-minimum text. An overall Poor
    /// rating with a Good setup rating takes precedence over every reason.
    /// </summary>
    private string BuildHardwareWarningMarkdown(AssistantHardwareAssessment hardware)
    {
        var reasons = hardware.Reasons;
        if (hardware.Rating == AssistantHardwareRating.Poor
            && hardware.SetupRating == AssistantHardwareRating.Good)
            return UiText.T("AssistantHardwareWarningNoRecommendedGpuMarkdown");
        if (reasons.Contains("32BitProcess", StringComparer.Ordinal))
            return UiText.T("AssistantHardwareWarning32BitMarkdown");
        if (reasons.Contains("AvailableRamBelowMinimum", StringComparer.Ordinal))
            return UiText.T("AssistantHardwareWarningLowFreeMemoryMarkdown");
        if (reasons.Contains("CpuBelowMinimum", StringComparer.Ordinal)
            || reasons.Contains("RamBelowMinimum", StringComparer.Ordinal))
            return UiText.T("AssistantHardwareWarningBelowMinimumMarkdown");
        if (reasons.Contains("RamBelowRecommended", StringComparer.Ordinal)
            || reasons.Contains("AvailableRamBelowRecommended", StringComparer.Ordinal))
            return UiText.T("AssistantHardwareWarningRamBelowRecommendedMarkdown");
        if (reasons.Contains("CpuBelowRecommended", StringComparer.Ordinal))
            return UiText.T("AssistantHardwareWarningCpuBelowRecommendedMarkdown");

        return UiText.T("AssistantHardwareWarningLimitedMarkdown");
    }

    private string BuildHardwareTechnicalDetailsMarkdown(AssistantHardwareAssessment hardware)
    {
        var ramGb = FormatGiB(hardware.TotalMemoryBytes);
        var freeRamGb = FormatGiB(hardware.AvailableMemoryBytes);
        // Clamps a negative ModelBytes to zero before the unsigned cast.
        var modelSize = FormatGiB((ulong)Math.Max(0, hardware.ModelBytes));
        // With no adapter name, a no-dedicated-GPU text is shown. Otherwise the VRAM amount is
        // appended in the same GiB format.
        var gpu = string.IsNullOrWhiteSpace(hardware.Gpu.AdapterName)
            ? UiText.T("AssistantHardwareNoDedicatedGpu")
            : hardware.Gpu.AdapterName + " (" + FormatGiB(hardware.Gpu.DedicatedVideoMemoryBytes) + " GB VRAM)";

        var summary = AppText.Format(
            "AssistantHardwareDetectedSummary",
            hardware.LogicalProcessorCount,
            ramGb,
            freeRamGb,
            modelSize,
            gpu);
        var requirements = AppText.Format(
            "AssistantHardwareRequirementsSummary",
            4,
            8,
            8,
            16);
        var gpuLine = hardware.Gpu.IsSuitable
            ? AppText.Format("AssistantHardwareGpuDetected", hardware.Gpu.AdapterName ?? "GPU")
            : UiText.T("AssistantHardwareNoGpuFallback");
        return $"{summary}\n\n{requirements}\n\n{gpuLine}";
    }

    /// <summary>
    /// Writes the assessment to the application log once per seeded transcript. It is called from
    /// startup and from EnsureReadyConversation.
    /// </summary>
    private static void LogHardwareAssessment(AssistantHardwareAssessment hardware)
    {
        AppLog.Info(
            $"WPF Local AI Assistant hardware assessment: rating={hardware.Rating}; "
            + $"logicalCpu={hardware.LogicalProcessorCount}; "
            + $"totalRam={FormatGiB(hardware.TotalMemoryBytes)} GiB; "
            + $"availableRam={FormatGiB(hardware.AvailableMemoryBytes)} GiB; "
            + $"gpuSuitable={hardware.Gpu.IsSuitable}; "
            + $"gpu={hardware.Gpu.AdapterName ?? "none"}; "
            + $"vulkanLoader={hardware.Gpu.VulkanLoaderAvailable}.");
    }

    /// <summary>
    /// Divides by 1024 three times and formats to one decimal in the UI culture. For example,
    /// 17179869184 bytes gives "16.0".
    /// </summary>
    private static string FormatGiB(ulong bytes)
    {
        return (bytes / 1024d / 1024d / 1024d).ToString("0.0", UiText.Culture);
    }

    private static string AssistantTitle()
    {
        return UiText.T("TabLocalAiAssistant");
    }

    /// <summary>
    /// Can be called more than once. Setting _disposed makes pending continuations in the async
    /// methods stop before touching the UI. The shared runtime is not unloaded here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Loaded -= AssistantView_Loaded;
        Transcript.ManualCitationRequested -= OpenManualAt;
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _operationCts = null;
        _runtime = null;
    }
}
