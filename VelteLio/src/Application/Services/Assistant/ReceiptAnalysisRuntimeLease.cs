using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Lightweight handle to the shared L chat runtime. The lease borrows the
/// same runtime instance the assistant and invoice AI use. Disposing the
/// lease only marks the handle as disposed; AssistantRuntimeService
/// remains the single owner and unload authority.
/// </summary>
internal sealed class ReceiptAnalysisRuntimeLease : IDisposable
{
    private readonly VelteLioAssistantRuntime _sharedRuntime;
    private int _disposed;

    private ReceiptAnalysisRuntimeLease(VelteLioAssistantRuntime sharedRuntime)
    {
        _sharedRuntime = sharedRuntime;
    }

    /// <summary>
    /// Does not take ownership; the runtime's lifetime stays with AssistantRuntimeService, which
    /// may unload it while the lease is still held.
    /// </summary>
    internal static ReceiptAnalysisRuntimeLease ForShared(VelteLioAssistantRuntime runtime)
    {
        return new ReceiptAnalysisRuntimeLease(runtime);
    }

    internal AssistantChatModelProfile ModelProfile => _sharedRuntime.ModelProfile;

    /// <summary>
    /// Always false: receipt analysis uses the shared runtime, never a separate CPU model.
    /// </summary>
    internal bool UsesDedicatedSmallCpu => false;

    internal Task<string> GenerateTaskAsync(
        string userPrompt,
        string systemPrompt,
        int maxTokens,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Checks only this handle; it cannot tell whether the shared runtime has since been
        // unloaded.
        ThrowIfDisposed();
        return _sharedRuntime.GenerateTaskAsync(
            userPrompt,
            systemPrompt,
            maxTokens,
            progress,
            cancellationToken);
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(ReceiptAnalysisRuntimeLease));
        }
    }

    public void Dispose()
    {
        // The lease is only a borrowed handle; the shared native model
        // is never disposed here.
        Interlocked.Exchange(ref _disposed, 1);
    }
}
