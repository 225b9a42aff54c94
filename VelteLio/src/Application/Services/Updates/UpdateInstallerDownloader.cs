using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace VelteLio.Application.Services.Updates;

/// <summary>
/// Downloads a release setup into the local temp folder and hands back its path.
/// </summary>
/// <remarks>
/// Only an <c>https</c> link to an <c>exe</c> that is named like a VelteLio setup is
/// fetched; any other link is refused.
/// </remarks>
public sealed class UpdateInstallerDownloader
{
    /// <summary>
    /// 4 GiB, i.e. 4 × 1024³ bytes; checked against the announced length and again while bytes
    /// arrive.
    /// </summary>
    public const long MaxInstallerBytes = 4_294_967_296;

    /// <summary>
    /// Thirty minutes, since a large setup on a slow line outlasts the ten-second feed timeout; no
    /// Accept header, the body is binary.
    /// </summary>
    private static readonly HttpClient Client = UpdateCheckService.CreateClient(TimeSpan.FromMinutes(30));

    // The version keeps its "." and "-" (a prerelease), and is all this name may vary on.
    private static readonly Regex SetupFileName = new(
        @"^VelteLio-Setup-[0-9A-Za-z.\-]+\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly string _directory;
    private readonly Func<Uri, CancellationToken, Task<HttpResponseMessage>> _get;

    public UpdateInstallerDownloader(
        string? directory = null,
        Func<Uri, CancellationToken, Task<HttpResponseMessage>>? get = null)
    {
        _directory = directory ?? Path.Combine(Path.GetTempPath(), "VelteLio-Updates");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered whole in memory.
        _get = get ?? ((url, cancellationToken) => Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken));
    }

    /// <summary>The file name the installer must ship under, or null when <paramref name="url"/> is not one.</summary>
    public static string? SetupFileNameFor(Uri url)
    {
        if (url.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // Unescaped before matching, so an encoded name is judged as the file it becomes;
        // GetFileName keeps only the last segment, which stops a path from leaving the target
        // folder.
        string fileName = Path.GetFileName(Uri.UnescapeDataString(url.AbsolutePath));
        // The regex allows no slash or backslash, so the name alone can be combined into the
        // target path.
        return SetupFileName.IsMatch(fileName) ? fileName : null;
    }

    /// <summary>
    /// Fetches the installer behind <paramref name="url"/> and returns the local path. The
    /// progress reports the share downloaded, or <c>null</c> for the unknown length of a chunked
    /// transfer. A file under the expected name is no proof of its signer, so the result
    /// still has to be checked with <see cref="UpdateInstallerSignature"/>.
    /// </summary>
    public async Task<string> DownloadAsync(Uri url, IProgress<double?> progress, CancellationToken cancellationToken)
    {
        string fileName = SetupFileNameFor(url)
            ?? throw new InvalidDataException($"The download link '{url}' is not an https link to a VelteLio setup.");

        Directory.CreateDirectory(_directory);
        string target = Path.Combine(_directory, fileName);

        // Into a part file, so a failed download can never be mistaken for an installer.
        string partial = target + ".part";

        try
        {
            using HttpResponseMessage response = await _get(url, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength;
            // A missing Content-Length is null and passes here; the loop then enforces the limit.
            if (total > MaxInstallerBytes)
            {
                throw new InvalidDataException($"The setup is larger than {MaxInstallerBytes} bytes.");
            }

            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var destination = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // Counted before the write, so no chunk past the limit ever reaches the disk.
                    written += read;

                    // Also guards a chunked stream that has no announced size to check up front.
                    if (written > MaxInstallerBytes)
                    {
                        throw new InvalidDataException($"The setup is larger than {MaxInstallerBytes} bytes.");
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

                    // Capped at 1 because a server can send more than it announced; with 30 of 120
                    // MB written this reports 0.25.
                    progress?.Report(total > 0 ? Math.Min(1, (double)written / total.Value) : null);
                }

                // Guards a connection that closed early: 90 of 100 bytes throws instead of
                // installing a truncated file.
                if (total is { } expected && written != expected)
                {
                    throw new IOException($"The download ended after {written} of {expected} bytes.");
                }
            }

            // Same directory, so a move never has to copy a second multi-megabyte file:
            // the installer sees a complete file or none at all.
            File.Move(partial, target, overwrite: true);

            // The part file is gone after the move, so the TryDelete in finally finds nothing to
            // remove.
            return target;
        }
        finally
        {
            // The part after a rename is gone already; when the download failed or was
            // cancelled, this is what keeps a truncated file from lying in the temp folder.
            TryDelete(partial);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // A file this tool cannot remove is no reason to call the download failed.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
