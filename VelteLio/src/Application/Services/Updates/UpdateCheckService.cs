using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using VelteLio.Infrastructure;

namespace VelteLio.Application.Services.Updates;

/// <summary>
/// Fetches the VelteLio release feed and turns it into a structured version result.
/// </summary>
public sealed class UpdateCheckService
{
    /// <summary>
    /// Base for every feed file; a file name resolves against it, so it must keep its trailing
    /// slash or the last segment would be replaced.
    /// </summary>
    public const string FeedBaseUrl = "https://www.veltelio.example/Releases/";

    /// <summary>
    /// One shared client for the process: a new HttpClient per check would open new connections
    /// each time. Ten seconds bounds a hung feed server.
    /// </summary>
    private static readonly HttpClient Client = CreateClient(TimeSpan.FromSeconds(10), accept: "application/json");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Takes a feed file name and returns its text, or null when that line publishes no feed; the
    /// online and directory readers both keep that contract.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string?>> _readFeed;

    public UpdateCheckService(Func<string, CancellationToken, Task<string?>> readFeed)
    {
        _readFeed = readFeed;
    }

    public static UpdateCheckService CreateOnline() => new(ReadOnlineAsync);

    public static UpdateCheckService CreateFromDirectory(string directory)
        => new((fileName, _) =>
        {
            string file = Path.Combine(directory, fileName);
            // A missing file is null, the same answer as a 404 online, so both sources report
            // NoReleaseInFeed alike.
            return Task.FromResult<string?>(File.Exists(file) ? File.ReadAllText(file) : null);
        });

    internal static HttpClient CreateClient(TimeSpan timeout, string? accept = null)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        if (accept is not null)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", accept);
        }

        return client;
    }

    /// <summary>
    /// Sent on every feed and installer request, so the server can tell the client version apart.
    /// </summary>
    internal static string UserAgent => $"VelteLio/{ProductInfo.Version} (+https://veltelio.example)";

    /// <summary>"v4.json" — the feed of one <em>major line</em>, not of one version.</summary>
    /// <remarks>
    /// Each major line owns its own feed file, so a major-5 client only asks for
    /// "v5.json" and a major-6 client for "v6.json": no client ever reads
    /// another line's release.
    /// </remarks>
    public static string FeedFileName(int major) => FormattableString.Invariant($"v{major}.json");

    /// <summary>
    /// Fetches the feed of the current major line and reports whether it carries a newer
    /// version. A transport failure, an unexpected status or an unusable feed is
    /// <see cref="UpdateCheckStatus.Failed"/>.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(string currentVersionText, CancellationToken cancellationToken = default)
    {
        AppVersion current;
        try
        {
            // Only the current version's major is needed to pick the feed, so a version that
            // cannot be parsed ends the check before any request.
            current = AppVersion.Parse(currentVersionText);
        }
        catch (FormatException ex)
        {
            return new UpdateCheckResult(default, UpdateCheckStatus.Failed, null, null,
                FormattableString.Invariant($"Current version is not comparable: '{currentVersionText}' ({ex.Message})"));
        }

        ReleaseFeedEntry? latest;
        try
        {
            // Null means the line has no feed yet, which is an answer and not a failure.
            if (await _readFeed(FeedFileName(current.Major), cancellationToken).ConfigureAwait(false) is not { } json)
            {
                return new UpdateCheckResult(current, UpdateCheckStatus.NoReleaseInFeed, null, null, null);
            }

            latest = ParseEntry(json, current.Major);
        }
        catch (Exception ex) when (IsUnreachable(ex, cancellationToken))
        {
            // Cancellation by the caller is not caught here and still propagates; only a timeout
            // or transport error becomes UpdateCheckStatus.Failed.
            return new UpdateCheckResult(current, UpdateCheckStatus.Failed, null, null, ex.Message);
        }
        catch (Exception ex) when (ex is JsonException or IOException or FormatException or InvalidDataException)
        {
            return new UpdateCheckResult(current, UpdateCheckStatus.Failed, null, null, $"Release feed is not usable: {ex.Message}");
        }

        // Equal versions count as up to date; an older feed version does too, so a withdrawn
        // release never offers a downgrade.
        return latest.Version > current
            ? new UpdateCheckResult(current, UpdateCheckStatus.UpdateAvailable, latest, null, null)
            : new UpdateCheckResult(current, UpdateCheckStatus.UpToDate, null, null, null);
    }

    /// <summary>Parses one stream's feed entry. Throws: a bad feed is no verdict at all.</summary>
    internal static ReleaseFeedEntry ParseEntry(string json, int expectedMajor)
    {
        // The literal "null" deserializes to null and is refused like an empty feed.
        var dto = JsonSerializer.Deserialize<ReleaseFeedDto>(json, JsonOptions)
                  ?? throw new InvalidDataException("Empty release feed.");

        // A feed file that names another major line is rejected, so a misplaced file cannot move a
        // client across lines.
        if (!AppVersion.TryParse(dto.Version, out var version) || version.Major != expectedMajor)
        {
            throw new InvalidDataException(
                $"Release feed version '{dto.Version}' does not belong to major version {expectedMajor}.");
        }

        // The origin of the file download, so the file must be an https URL: a
        // malicious feed must not be able to point the updater at a local path or
        // an unencrypted download.
        if (!Uri.TryCreate(dto.DownloadUrl, UriKind.Absolute, out var downloadUrl) || downloadUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException($"Release feed download link '{dto.DownloadUrl}' is not an https URL.");
        }

        // Blank date or notes become null, so callers test only for null.
        return new ReleaseFeedEntry(version, downloadUrl, Clean(dto.ReleaseDate), Clean(dto.ReleaseNotes));
    }

    /// <summary>
    /// Whether the request did not reach a usable feed at all: the server is not there,
    /// the connection broke, the request timed out, or the server answered with an
    /// unexpected status. None of these is a verdict.
    /// </summary>
    private static bool IsUnreachable(Exception ex, CancellationToken cancellationToken)
        => ex is HttpRequestException or IOException
           || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static async Task<string?> ReadOnlineAsync(string fileName, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await Client
            .GetAsync(new Uri(new Uri(FeedBaseUrl), fileName), cancellationToken)
            .ConfigureAwait(false);

        // A stream that publishes nothing yet is the same answer as no feed at all.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        // Any status other than 404 and success throws HttpRequestException, which IsUnreachable
        // turns into UpdateCheckStatus.Failed.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    private sealed class ReleaseFeedDto
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseDate { get; set; }
        public string? ReleaseNotes { get; set; }
    }
}
