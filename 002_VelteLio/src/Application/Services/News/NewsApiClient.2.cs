using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using VelteLio.Domain;
using DomainSettings = VelteLio.Domain.Settings;

namespace VelteLio.Application.Services.News;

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
