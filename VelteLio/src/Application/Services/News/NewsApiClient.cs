using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteLio.Domain;

namespace VelteLio.Application.Services.News;

/// <summary>
/// Talks to the News API served on the shop host.
/// </summary>
/// <remarks>
/// Wire contract: the list is a plain array of news records and the ID list a plain
/// array of <c>int</c>; the detail of one record is a single object, and an unknown ID
/// answers 404, which yields <c>null</c>. Records carry title and message in German,
/// French, English and Italian.
/// </remarks>
internal sealed class NewsApiClient
{
    // The News API lives on the shop host under /api/news/*; relative request paths
    // resolve against that base address.
    internal const string NewsListPath = "api/news";
    internal const string NewsIdsPath = "api/news/ids";

    /// <summary>
    /// Base address must end in "/" so the relative "api/news" paths append to it.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        // VELTELIO_NEWS_API_URL points it at another host, e.g. a local stand-in.
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("VELTELIO_NEWS_API_URL") ?? "https://shop.musterfirma.example/", UriKind.Absolute),
        Timeout = TimeSpan.FromSeconds(10),
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Fetches every news record as one document.</summary>
    internal async Task<IReadOnlyList<NewsApiItem>> GetNewsAsync(CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await Client.GetAsync(NewsListPath, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, NewsListPath, cancellationToken).ConfigureAwait(false);
        // A "null" body becomes an empty list, so callers never see null.
        return await response.Content.ReadFromJsonAsync<List<NewsApiItem>>(JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? new List<NewsApiItem>();
    }

    /// <summary>Fetches every news ID.</summary>
    internal async Task<IReadOnlyList<int>> GetNewsIdsAsync(CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await Client.GetAsync(NewsIdsPath, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, NewsIdsPath, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<List<int>>(JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? new List<int>();
    }

    /// <summary>Fetches one record in full; <c>null</c> when the ID is not, or no longer, known.</summary>
    internal async Task<NewsApiDetailItem?> GetNewsDetailAsync(int id, CancellationToken cancellationToken = default)
    {
        // An int ID cannot carry slashes or query text into the path.
        string path = $"api/news/{id}";
        using HttpResponseMessage response = await Client.GetAsync(path, cancellationToken).ConfigureAwait(false);
        // Checked before EnsureSuccessAsync, which would otherwise throw for a missing record.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, path, cancellationToken).ConfigureAwait(false);
        // May still be null when the body is the JSON literal "null".
        return await response.Content.ReadFromJsonAsync<NewsApiDetailItem>(JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns an API error status into an exception that carries the response body, so
    /// a failure says why it failed instead of only that it did. The body is optional:
    /// a body that cannot be read must not hide the status it explains.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string path, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string? body = null;
        try
        {
            // Uses the caller's token, so a cancel here only loses the body and the status is
            // still thrown.
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            AppLog.Warning($"News API error response body read was canceled. Path={path}, Reason={ex.GetType().Name}");
        }
        catch (Exception ex)
        {
            AppLog.Error($"News API error response body could not be read. Path={path}", ex);
        }

        // Body is null when it could not be read; the status code is always kept.
        throw new NewsApiException(path, response.StatusCode, body);
    }
}

/// <summary>
/// A News API request that answered with a non-success status. Kept apart from
/// framework exceptions so callers can tell an API answer apart from a transport failure.
/// </summary>
internal sealed class NewsApiException : HttpRequestException
{
    internal NewsApiException(string path, HttpStatusCode statusCode, string? responseBody)
        : base($"News API request '{path}' failed with HTTP {(int)statusCode} ({statusCode}).", null, statusCode)
    {
        ResponseBody = responseBody;
    }

    internal string? ResponseBody { get; }
}

/// <summary>
/// One news record as the API's list ships it: every language set inline, so the
/// language can flip between de / fr / en / it without another request. Written once
/// from the decoded response.
/// </summary>
internal sealed record NewsApiItem
{
    public int Id { get; init; }
    public DateTimeOffset PublishedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    public string? TitleDe { get; init; }
    public string? MessageDe { get; init; }
    public string? TitleFr { get; init; }
    public string? MessageFr { get; init; }
    public string? TitleEn { get; init; }
    public string? MessageEn { get; init; }
    public string? TitleIt { get; init; }
    public string? MessageIt { get; init; }

    /// <summary>Title in the given customer language; any other language falls back to German.</summary>
    internal string Title(Domain.CustomerLanguage language) => language switch
    {
        Domain.CustomerLanguage.FR => TitleFr ?? string.Empty,
        Domain.CustomerLanguage.IT => TitleIt ?? string.Empty,
        Domain.CustomerLanguage.EN => TitleEn ?? string.Empty,
        _ => TitleDe ?? string.Empty,
    };

    /// <summary>Message body in the given customer language; any other language falls back to German.</summary>
    internal string Message(Domain.CustomerLanguage language) => language switch
    {
        Domain.CustomerLanguage.FR => MessageFr ?? string.Empty,
        Domain.CustomerLanguage.IT => MessageIt ?? string.Empty,
        Domain.CustomerLanguage.EN => MessageEn ?? string.Empty,
        _ => MessageDe ?? string.Empty,
    };
}

internal sealed record NewsContentItem(int Id, DateTimeOffset PublishedAt, DateTimeOffset UpdatedAt, string Title, string Content)
{
    internal static NewsContentItem FromList(NewsApiItem item, CustomerLanguage language)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new NewsContentItem(item.Id, item.PublishedAt, item.UpdatedAt, item.Title(language), item.Message(language));
    }

    internal static NewsContentItem FromDetail(NewsApiDetailItem item, CustomerLanguage language)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new NewsContentItem(item.Id, item.PublishedAt, item.UpdatedAt, item.Title(language), item.Content(language));
    }
}

internal sealed record NewsApiDetailItem
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("published_at")] public DateTimeOffset PublishedAt { get; init; }
    [JsonPropertyName("updated_at")] public DateTimeOffset UpdatedAt { get; init; }
    [JsonPropertyName("title_de")] public string? TitleDe { get; init; }
    [JsonPropertyName("content_de")] public string? ContentDe { get; init; }
    [JsonPropertyName("title_fr")] public string? TitleFr { get; init; }
    [JsonPropertyName("content_fr")] public string? ContentFr { get; init; }
    [JsonPropertyName("title_en")] public string? TitleEn { get; init; }
    [JsonPropertyName("content_en")] public string? ContentEn { get; init; }
    [JsonPropertyName("title_it")] public string? TitleIt { get; init; }
    [JsonPropertyName("content_it")] public string? ContentIt { get; init; }

    internal string Title(CustomerLanguage language) => language switch
    {
        CustomerLanguage.FR => TitleFr ?? string.Empty,
        CustomerLanguage.IT => TitleIt ?? string.Empty,
        CustomerLanguage.EN => TitleEn ?? string.Empty,
        _ => TitleDe ?? string.Empty
    };

    internal string Content(CustomerLanguage language) => language switch
    {
        CustomerLanguage.FR => ContentFr ?? string.Empty,
        CustomerLanguage.IT => ContentIt ?? string.Empty,
        CustomerLanguage.EN => ContentEn ?? string.Empty,
        _ => ContentDe ?? string.Empty
    };
}
