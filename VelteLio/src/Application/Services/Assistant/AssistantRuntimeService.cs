/*
 * Holds one process-wide chat runtime and runs every load, reload and unload through a single-slot
 * semaphore. EnsureLoadedAsync loads for a requested language and reloads when the language
 * differs. GetForLocalTaskAsync and receipt leases take whatever runtime is loaded and load only
 * when none is. CreateRuntimeAsync remembers an unsupported-hardware failure together with the
 * setup fingerprint, so repeated attempts on unchanged hardware fail without another load.
 * TryGetLoadedRuntime reads the current runtime without waiting on the gate.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Owns the one shared L chat runtime used by the assistant and invoice AI.
/// Local AI tasks use it directly; receipt-analysis leases also borrow it.
/// </summary>
internal sealed class AssistantRuntimeService : IDisposable
{
    /// <summary>
    /// Lazy's default thread-safe mode creates the single instance on the first access to Instance.
    /// </summary>
    private static readonly Lazy<AssistantRuntimeService> LazyInstance = new(() => new AssistantRuntimeService());

    /// <summary>
    /// Capacity one: only one load, unload or dispose runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private VelteLioAssistantRuntime? _runtime;
    private CustomerLanguage? _language;
    /// <summary>
    /// Paired cache of the last unsupported-hardware failure. It is set and cleared only together
    /// in CreateRuntimeAsync.
    /// </summary>
    private string? _cachedUnsupportedFingerprint;
    private string? _cachedUnsupportedDetails;
    /// <summary>
    /// 0 while usable, 1 once Dispose has started. It is read with Volatile and set with
    /// Interlocked.
    /// </summary>
    private int _disposed;

    private AssistantRuntimeService()
    {
    }

    internal static AssistantRuntimeService Instance => LazyInstance.Value;

    /// <summary>
    /// Reports false when the model files are not installed, even if a runtime object is still
    /// held.
    /// </summary>
    internal bool IsLoaded => AssistantModelFiles.AreInstalled && Volatile.Read(ref _runtime) is not null;

    internal CustomerLanguage? LoadedLanguage => _language;

    internal async Task<VelteLioAssistantRuntime> EnsureLoadedAsync(
        string baseDirectory,
        CustomerLanguage language,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        AssistantModelFiles.ThrowIfInactive();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait because Dispose may have run while this call was queued
            // on the gate.
            ThrowIfDisposed();
            if (_runtime is not null && _language == language)
            {
                return _runtime;
            }

            if (_runtime is not null)
            {
                AppLog.Info(
                    $"Reloading shared assistant runtime. Language {_language}->{language}; model remains L.");
                // The old runtime is disposed before the new one is created, so only one is
                // resident. If creation then throws, nothing stays loaded and _language is null.
                DisposeLoadedRuntime();
            }

            var runtime = await CreateRuntimeAsync(
                baseDirectory,
                language,
                progress,
                cancellationToken).ConfigureAwait(false);
            _runtime = runtime;
            _language = language;
            AppLog.Info($"Shared assistant runtime loaded. Language={language}; Model=L; " +
                $"GPU={runtime.UsesGpu}; Layers={runtime.GpuLayerCount}.");
            return runtime;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Acquire the same L runtime for local invoice tasks, creating it if it has
    /// not been loaded yet; receipt analysis reuses this runtime rather than
    /// keeping an independent model resident.
    /// </summary>
    internal async Task<VelteLioAssistantRuntime> GetForLocalTaskAsync(
        string baseDirectory,
        CustomerLanguage preferredLanguage,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        AssistantModelFiles.ThrowIfInactive();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // Any loaded runtime is returned whatever its language, and _language keeps the value
            // from the earlier load.
            if (_runtime is not null)
            {
                return _runtime;
            }

            var runtime = await CreateRuntimeAsync(
                baseDirectory,
                preferredLanguage,
                progress,
                cancellationToken).ConfigureAwait(false);
            _runtime = runtime;
            _language = preferredLanguage;
            AppLog.Info($"Shared assistant runtime loaded for local task. Language={preferredLanguage}; Model=L; " +
                $"GPU={runtime.UsesGpu}; Layers={runtime.GpuLayerCount}.");
            return runtime;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Returns a lease that borrows the shared L runtime, loading it if needed.
    /// </summary>
    internal async Task<ReceiptAnalysisRuntimeLease> AcquireReceiptAnalysisRuntimeAsync(
        string baseDirectory,
        CustomerLanguage preferredLanguage,
        CancellationToken cancellationToken)
    {
        var shared = await GetForLocalTaskAsync(
            baseDirectory,
            preferredLanguage,
            progress: null,
            cancellationToken).ConfigureAwait(false);
        AppLog.Info($"Receipt analysis reuses shared L assistant runtime. " +
            $"GPU={shared.UsesGpu}; Layers={shared.GpuLayerCount}.");
        // Disposing the lease only marks it disposed. The runtime stays loaded until Unload or
        // Dispose is called here.
        return ReceiptAnalysisRuntimeLease.ForShared(shared);
    }

    /// <summary>
    /// Takes no gate, so the result is whatever runtime was most recently stored, possibly null
    /// during a reload.
    /// </summary>
    internal bool TryGetLoadedRuntime(out VelteLioAssistantRuntime? runtime)
    {
        ThrowIfDisposed();
        if (!AssistantModelFiles.AreInstalled)
        {
            runtime = null;
            return false;
        }

        runtime = Volatile.Read(ref _runtime);
        return runtime is not null;
    }

    internal void Unload()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Blocks the calling thread until any running load finishes.
        _lifecycleGate.Wait();
        try
        {
            DisposeLoadedRuntime();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Callers must hold the gate. The fields are cleared before disposal, so later readers see no
    /// runtime rather than one being torn down.
    /// </summary>
    private void DisposeLoadedRuntime()
    {
        var runtime = _runtime;
        _runtime = null;
        _language = null;
        if (runtime is not null)
        {
            runtime.Dispose();
            AppLog.Info("Shared assistant runtime unloaded.");
        }
    }

    private async Task<VelteLioAssistantRuntime> CreateRuntimeAsync(
        string baseDirectory,
        CustomerLanguage language,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var fingerprint = AssistantRuntimeFingerprint.Create(baseDirectory);
        // On a cache hit, the same unsupported-hardware failure is rethrown without attempting a
        // load.
        if (fingerprint.Equals(_cachedUnsupportedFingerprint, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(_cachedUnsupportedDetails))
        {
            throw new AssistantLoadException(
                AssistantLoadFailureKind.UnsupportedHardware,
                _cachedUnsupportedDetails,
                innerException: null);
        }

        try
        {
            var runtime = await VelteLioAssistantRuntime.CreateAsync(
                baseDirectory,
                language,
                progress,
                cancellationToken).ConfigureAwait(false);
            // A successful load shows the hardware works, so the cached failure is dropped.
            _cachedUnsupportedFingerprint = null;
            _cachedUnsupportedDetails = null;
            return runtime;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AssistantLoadException ex)
        {
            // Only unsupported-hardware failures are cached. Other load failures are retried on
            // the next call.
            if (ex.Kind == AssistantLoadFailureKind.UnsupportedHardware)
            {
                _cachedUnsupportedFingerprint = fingerprint;
                _cachedUnsupportedDetails = ex.DiagnosticDetails;
            }

            throw;
        }
        catch (Exception ex)
        {
            // Unexpected errors are wrapped so callers always see an AssistantLoadException or a
            // cancellation.
            throw AssistantLoadException.ClassifyInitializationFailure(
                "Local AI runtime initialization failed before a chat model could be confirmed.",
                [ex],
                confirmedGpuAndCpuFailure: false);
        }
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(AssistantRuntimeService));
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first caller run the teardown. Later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _lifecycleGate.Wait();
        try
        {
            _runtime?.Dispose();
            _runtime = null;
            _language = null;
        }
        finally
        {
            _lifecycleGate.Release();
            // The gate is released before it is disposed. Later calls are turned away by the
            // _disposed check before they touch it.
            _lifecycleGate.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
