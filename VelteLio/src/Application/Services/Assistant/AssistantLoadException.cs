using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Preserves why Assistant could not become ready without exposing technical
/// diagnostics in the user-facing Italian error.
/// </summary>
internal sealed class AssistantLoadException : Exception
{
    internal AssistantLoadException(
        AssistantLoadFailureKind kind,
        string diagnosticDetails,
        Exception? innerException = null)
        : base(diagnosticDetails, innerException)
    {
        Kind = kind;
        DiagnosticDetails = diagnosticDetails;
    }

    internal AssistantLoadFailureKind Kind { get; }

    internal string DiagnosticDetails { get; }

    internal static AssistantLoadException MissingModels(
        string details,
        Exception? inner = null) => new(
            AssistantLoadFailureKind.MissingModels,
            details,
            inner);

    internal static AssistantLoadException CorruptModels(
        string details,
        Exception? inner = null) => new(
            AssistantLoadFailureKind.CorruptModels,
            details,
            inner);

    internal static AssistantLoadException InsufficientResources(
        string details,
        Exception? inner = null) => new(
            AssistantLoadFailureKind.InsufficientResources,
            details,
            inner);

    /// <summary>
    /// Classifies every exception that was actually inspected by the backend
    /// initializer. GPU and CPU failures are inspected separately, so both
    /// must fail before the app claims the computer cannot run the local LLM.
    /// </summary>
    internal static AssistantLoadException ClassifyInitializationFailure(
        string context,
        IReadOnlyList<Exception> failures,
        bool confirmedGpuAndCpuFailure)
    {
        // Every exception in each chain is inspected, so a memory or native cause wrapped inside
        // another exception still drives the classification.
        var flattenedFailures = failures
            .SelectMany(Flatten)
            .ToArray();
        // Details list one "TypeName: Message" line per flattened exception under the context
        // line; with no failures only the context and a trailing newline remain.
        var details = context + Environment.NewLine + string.Join(
            Environment.NewLine,
            flattenedFailures.Select(exception => exception.GetType().Name + ": " + exception.Message));

        // Memory is checked before native-backend causes, so a failure whose chain holds both an
        // out-of-memory error and a missing DLL is reported as insufficient resources.
        if (flattenedFailures.Any(IsMemoryFailure))
        {
            // The inner exception is always the first top-level failure, not the flattened one
            // that matched, and is null when the list is empty.
            return new AssistantLoadException(
                AssistantLoadFailureKind.InsufficientResources,
                details,
                failures.FirstOrDefault());
        }

        if (flattenedFailures.Any(IsNativeBackendFailure))
        {
            return new AssistantLoadException(
                AssistantLoadFailureKind.MissingNativeBackend,
                details,
                failures.FirstOrDefault());
        }

        // Only reached when no memory or native cause was found; unsupported hardware is claimed
        // only when the caller confirms both GPU and CPU attempts failed.
        if (confirmedGpuAndCpuFailure)
        {
            return new AssistantLoadException(
                AssistantLoadFailureKind.UnsupportedHardware,
                details,
                failures.FirstOrDefault());
        }

        // Any other combination, including an empty failure list, falls back to a generic
        // initialization failure.
        return new AssistantLoadException(
            AssistantLoadFailureKind.InitializationFailed,
            details,
            failures.FirstOrDefault());
    }

    private static IEnumerable<Exception> Flatten(Exception exception)
    {
        // The exception itself comes first, then its descendants depth-first.
        yield return exception;
        if (exception is AggregateException aggregateException)
        {
            // AggregateException.Flatten already unwraps nested aggregates; each inner exception
            // is still recursed so its own InnerException chain is reached.
            foreach (var inner in aggregateException.Flatten().InnerExceptions.SelectMany(Flatten))
                yield return inner;
        }
        else if (exception.InnerException is not null)
        {
            foreach (var inner in Flatten(exception.InnerException))
                yield return inner;
        }
    }

    /// <summary>
    /// Matching also uses message text because native loaders can report memory exhaustion through
    /// exceptions other than OutOfMemoryException.
    /// </summary>
    private static bool IsMemoryFailure(Exception exception) =>
        exception is OutOfMemoryException ||
        exception.Message.Contains("out of memory", StringComparison.OrdinalIgnoreCase) ||
        exception.Message.Contains("not enough memory", StringComparison.OrdinalIgnoreCase) ||
        exception.Message.Contains("insufficient memory", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SEHException and BadImageFormatException cover a native library that exists but crashes or
    /// has the wrong architecture, not only a missing one.
    /// </summary>
    private static bool IsNativeBackendFailure(Exception exception) =>
        exception is DllNotFoundException or
            EntryPointNotFoundException or
            BadImageFormatException or
            SEHException ||
        exception.Message.Contains("llama.dll", StringComparison.OrdinalIgnoreCase) ||
        exception.Message.Contains("native backend", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Separates HTTP, network, file-system, integrity, and upstream-model failures
/// so the user sees an actionable Italian diagnostic without raw stack traces.
/// </summary>
internal sealed class AssistantModelDownloadException : Exception
{
    internal AssistantModelDownloadException(
        AssistantModelDownloadFailureKind kind,
        string modelFileName,
        string diagnosticDetails,
        HttpStatusCode? statusCode = null,
        long? expectedBytes = null,
        long? actualBytes = null,
        Exception? innerException = null)
        : base(diagnosticDetails, innerException)
    {
        Kind = kind;
        ModelFileName = modelFileName;
        StatusCode = statusCode;
        ExpectedBytes = expectedBytes;
        ActualBytes = actualBytes;
        DiagnosticDetails = diagnosticDetails;
    }

    internal AssistantModelDownloadFailureKind Kind { get; }

    internal string ModelFileName { get; }

    internal HttpStatusCode? StatusCode { get; }

    internal long? ExpectedBytes { get; }

    internal long? ActualBytes { get; }

    internal string DiagnosticDetails { get; }
}

/// <summary>
/// Pairs each downloadable model artefact with its source URI and an optional
/// integrity specification that falls back to the built-in one.
/// </summary>
internal sealed record AssistantModelDownloadPlan(
    Uri LargeChatModelUri,
    Uri EmbeddingModelUri,
    AssistantModelSpecification? LargeChatModelSpecification = null,
    AssistantModelSpecification? EmbeddingModelSpecification = null)
{
    /// <summary>
    /// A spec supplied with the plan wins; otherwise the built-in integrity spec for that model
    /// applies.
    /// </summary>
    internal AssistantModelSpecification EffectiveLargeChatModelSpecification =>
        LargeChatModelSpecification ?? AssistantModelIntegrity.LargeChatModel;

    internal AssistantModelSpecification EffectiveEmbeddingModelSpecification =>
        EmbeddingModelSpecification ?? AssistantModelIntegrity.EmbeddingModel;
}

/// <summary>
/// Describes where a downloaded model must be copied once its checksum has
/// been verified successfully. Production uses <see cref="InstalledModels"/>;
/// tests can redirect both files into a disposable directory.
/// </summary>
internal sealed record AssistantModelDownloadTarget(
    string LargeChatModelPath,
    string EmbeddingModelPath,
    bool IsInstalledModelLocation)
{
    /// <summary>
    /// Points both targets at the installed model paths and marks the location as installed, unlike
    /// test targets.
    /// </summary>
    internal static AssistantModelDownloadTarget InstalledModels() =>
        new(
            AssistantModelFiles.LargeChatModelPath,
            AssistantModelFiles.EmbeddingModelPath,
            IsInstalledModelLocation: true);
}

/// <summary>
/// Immutable progress shared by both model artefacts.
/// </summary>
internal sealed record AssistantModelDownloadProgress(
    int FileNumber,
    int FileCount,
    string DisplayName,
    long BytesReceived,
    long? TotalBytes)
{
    internal int Percentage
    {
        get
        {
            // A null, zero or negative total yields 0, which avoids division by zero when the
            // server sends no length.
            if (TotalBytes is not > 0L)
                return 0;

            // Clamping keeps the value in 0..100 if more bytes arrive than announced; for example
            // 150 of 100 bytes reports 100, and 2 of 3 bytes rounds 66.67 to 67.
            return Math.Clamp(
                (int)Math.Round(BytesReceived * 100d / TotalBytes.Value),
                0,
                100);
        }
    }
}

/// <summary>
/// Owns the exact upstream source for each local Assistant artefact. It does
/// not touch the network.
/// </summary>
internal static class AssistantModelDownloadPlanner
{
    private static readonly Uri Qwen4B = new("https://models.example/LLM/LLM-4B.gguf");
    private static readonly Uri Embedding = new("https://models.example/LLM/Embedding.gguf");

    /// <summary>
    /// Returns URIs only; both specifications stay null, so the built-in integrity specs apply.
    /// </summary>
    internal static AssistantModelDownloadPlan Create()
    {
        return new(
            LargeChatModelUri: Qwen4B,
            EmbeddingModelUri: Embedding);
    }
}
