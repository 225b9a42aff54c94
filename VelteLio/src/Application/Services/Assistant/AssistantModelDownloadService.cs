/*
 * Streams each model file to disk while hashing it, and turns every failure into a download
 * exception of a specific kind that the presentation classes below map to user text. DownloadAsync
 * takes the plan's two files in a fixed order, and DownloadFileAsync handles one file: it checks
 * the response, streams it into a temporary file, reports progress, verifies length and hash, then
 * moves the file into place. One HttpClient is shared by both downloads and lives until Dispose. A
 * failure on the first file stops the run before the second starts.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Downloads the plan's model files one after the other. Each file is written to a temporary file
/// beside its target, checked against its specification (length and SHA-256) and only then moved
/// to the target, so a failed download never leaves a file there.
/// </summary>
internal sealed class AssistantModelDownloadService : IDisposable
{
    /// <summary>
    /// One MiB is used three ways: as the file stream buffer, as the read buffer and as the step
    /// between progress reports.
    /// </summary>
    private const int BufferSize = 1 << 20;
    private readonly HttpClient _http = new();
    private readonly AssistantModelDownloadTarget? _target;

    /// <summary>
    /// With no target given, the installed model location is resolved on each DownloadAsync call.
    /// </summary>
    internal AssistantModelDownloadService(AssistantModelDownloadTarget? target = null)
    {
        _target = target;
    }

    internal async Task DownloadAsync(
        AssistantModelDownloadPlan plan,
        IProgress<AssistantModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var target = _target ?? AssistantModelDownloadTarget.InstalledModels();
        // The chat model is file 1 of 2 and the embedding model file 2. A file that already
        // finished stays in place if the second one fails.
        await DownloadFileAsync(plan.LargeChatModelUri, plan.EffectiveLargeChatModelSpecification, target.LargeChatModelPath, 1, progress, cancellationToken).ConfigureAwait(false);
        await DownloadFileAsync(plan.EmbeddingModelUri, plan.EffectiveEmbeddingModelSpecification, target.EmbeddingModelPath, 2, progress, cancellationToken).ConfigureAwait(false);
        // Old GGUF files are removed only after both downloads succeed, and only in the installed
        // model folder.
        if (target.IsInstalledModelLocation)
            AssistantModelFiles.DeleteObsoleteSmallModels();
    }

    private async Task DownloadFileAsync(
        Uri uri,
        AssistantModelSpecification specification,
        string targetPath,
        int fileNumber,
        IProgress<AssistantModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var name = specification.FileName;
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A TaskCanceledException without a cancellation request is a timeout and counts as
            // unreachable. A real cancellation is not caught and propagates.
            throw new AssistantModelDownloadException(AssistantModelDownloadFailureKind.ServerUnreachable, name, uri + ": " + ex.Message, innerException: ex);
        }

        using (response)
        {
            // The status code travels with the exception, so the message text can show it.
            if (!response.IsSuccessStatusCode)
                throw new AssistantModelDownloadException(AssistantModelDownloadFailureKind.ServerResponseError, name,
                    $"{uri}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}", response.StatusCode);

            var announced = response.Content.Headers.ContentLength;
            // A wrong Content-Length is rejected before anything is written. A missing header lets
            // the download go ahead, and the length is checked afterwards.
            if (announced is { } length && length != specification.ExpectedBytes)
                throw new AssistantModelDownloadException(AssistantModelDownloadFailureKind.InvalidDownloadedFile, name,
                    $"{uri} announces {length} bytes; expected {specification.ExpectedBytes}.", expectedBytes: specification.ExpectedBytes, actualBytes: length);

            // When a header is present it must equal the expected size, so total is the expected
            // size in either case.
            var total = announced ?? specification.ExpectedBytes;
            // The temporary file sits next to the target, so the final move stays in one folder.
            // FileMode.Create overwrites any leftover from an earlier attempt.
            var tempPath = targetPath + ".download";
            long received = 0, reported = 0;
            progress?.Report(new AssistantModelDownloadProgress(fileNumber, 2, name, 0, total));
            try
            {
                // GetFullPath makes sure a relative target still has a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                {
                    var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    var buffer = new byte[BufferSize];
                    while (true)
                    {
                        int read;
                        try
                        {
                            // Network and I/O errors while reading become TransferInterrupted and
                            // carry the byte count reached. A cancellation passes through
                            // unchanged.
                            read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is IOException or HttpRequestException)
                        {
                            throw new AssistantModelDownloadException(AssistantModelDownloadFailureKind.TransferInterrupted, name,
                                $"{uri}: transfer ended after {received} bytes. {ex.Message}", expectedBytes: specification.ExpectedBytes, actualBytes: received, innerException: ex);
                        }

                        if (read == 0)
                            break;
                        // The hash receives the same bytes that are written, so no second read of
                        // the file is needed.
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        received += read;
                        // Reported once per MiB, so a large file does not flood the UI thread.
                        if (received - reported >= BufferSize)
                        {
                            // For example, 256 KiB reads trigger a report on every fourth read.
                            reported = received;
                            progress?.Report(new AssistantModelDownloadProgress(fileNumber, 2, name, received, total));
                        }
                    }
                }

                // A final report shows the true count even when the remainder after the last
                // report was under one MiB.
                progress?.Report(new AssistantModelDownloadProgress(fileNumber, 2, name, received, total));
                // For an expected 100 bytes, 90 received counts as interrupted and 110 as an
                // invalid file.
                if (received != specification.ExpectedBytes)
                    throw new AssistantModelDownloadException(
                        received < specification.ExpectedBytes ? AssistantModelDownloadFailureKind.TransferInterrupted : AssistantModelDownloadFailureKind.InvalidDownloadedFile,
                        name, $"{uri}: received {received} bytes; expected {specification.ExpectedBytes}.", expectedBytes: specification.ExpectedBytes, actualBytes: received);

                var sha256 = Convert.ToHexString(hash.GetHashAndReset());
                // ToHexString yields uppercase, so the comparison ignores case.
                if (!string.Equals(sha256, specification.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new AssistantModelDownloadException(AssistantModelDownloadFailureKind.InvalidDownloadedFile, name,
                        $"{uri}: SHA-256 {sha256}; expected {specification.ExpectedSha256}.", expectedBytes: specification.ExpectedBytes, actualBytes: received);

                // The file reaches the target only after both checks pass, and it replaces any
                // older file there.
                File.Move(tempPath, targetPath, overwrite: true);
                AppLog.Info($"Local AI Assistant model {name} downloaded and verified ({received} bytes).");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
                // ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL on Windows, ENOSPC elsewhere.
                var diskFull = ex.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027) or 28;
                // The exception names the target path, not the URI, because the fault lies in
                // local storage.
                throw new AssistantModelDownloadException(
                    diskFull ? AssistantModelDownloadFailureKind.InsufficientDiskSpace : AssistantModelDownloadFailureKind.LocalStorageError,
                    name, targetPath + ": " + ex.Message, innerException: ex);
            }
            catch
            {
                // Every exception not taken by the first catch, including failed checks and
                // cancellation, also removes the partial file and is rethrown as it is.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
                throw;
            }
        }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// The user-facing text for a failed model download.
/// </summary>
internal static class AssistantModelDownloadPresentation
{
    /// <summary>
    /// The resource key is built from the kind name. The status code fills the second placeholder
    /// and is 0 when there is none.
    /// </summary>
    internal static string Message(Exception exception) => exception is AssistantModelDownloadException download
        ? AppText.Format("AssistantDownloadError" + download.Kind, download.ModelFileName, (int?)download.StatusCode ?? 0)
        : AppText.T("AssistantSetupDownloadFailed");
}

/// <summary>
/// The user-facing text for an assistant that could not be loaded; any other exception reads as a
/// failed initialization.
/// </summary>
internal static class AssistantLoadPresentation
{
    /// <summary>
    /// The key is "AssistantLoadError" followed by the failure kind name.
    /// </summary>
    internal static string Message(Exception exception) =>
        AppText.T("AssistantLoadError" + (exception is AssistantLoadException load ? load.Kind : AssistantLoadFailureKind.InitializationFailed));

    internal static string Markdown(Exception exception) =>
        "**" + AppText.T("AssistantViewStartFailedStatus") + "**\n\n" + Message(exception);
}
