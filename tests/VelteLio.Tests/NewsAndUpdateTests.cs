/*
 * Tests the news client and the update check against local data. News is served by a local HTTP
 * server from a JSON file that the test rewrites to cause an error. Updates are read from a feed
 * folder in which Publish overwrites the single release file before each check.
 */
using System.Net;
using LicenseServer;
using VelteLio.Application.Services.News;
using VelteLio.Application.Services.Updates;
using VelteLio.Domain;

namespace VelteLio.Tests;

public sealed class NewsAndUpdateTests
{
    [Fact]
    public async Task The_news_client_reads_the_stand_in_in_each_language()
    {
        // One news item whose title, message and content fields end in the language code, so the
        // expected text can be built from each CustomerLanguage name.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "news.json");
        File.WriteAllText(file, """
            [{"id": 7, "published_at": "2026-02-01T09:00:00Z", "updated_at": "2026-02-02T09:00:00Z",
              "title_de": "T-DE", "message_de": "M-DE", "content_de": "C-DE", "title_fr": "T-FR", "message_fr": "M-FR", "content_fr": "C-FR",
              "title_it": "T-IT", "message_it": "M-IT", "content_it": "C-IT", "title_en": "T-EN", "message_en": "M-EN", "content_en": "C-EN"}]
            """);
        using var server = new StandInServer(file);
        // The news URL is set before the client is built.
        Environment.SetEnvironmentVariable("VELTELIO_NEWS_API_URL", server.BaseAddress.AbsoluteUri);
        var client = new NewsApiClient();

        var item = Assert.Single(await client.GetNewsAsync());
        Assert.Equal([7], await client.GetNewsIdsAsync());
        var detail = await client.GetNewsDetailAsync(7);
        foreach (var language in Enum.GetValues<CustomerLanguage>())
        {
            // The list form uses the message as its content, while the detail form uses the full
            // content.
            var listed = NewsContentItem.FromList(item, language);
            var shown = NewsContentItem.FromDetail(detail!, language);
            Assert.Equal(("T-" + language, "M-" + language), (listed.Title, listed.Content));
            Assert.Equal(("T-" + language, "C-" + language), (shown.Title, shown.Content));
        }

        Assert.Equal(new DateTimeOffset(2026, 2, 1, 9, 0, 0, TimeSpan.Zero), detail!.PublishedAt);
        // An unknown id gives null rather than an exception.
        Assert.Null(await client.GetNewsDetailAsync(8));

        // When the file is no longer valid JSON the server answers 500, and the client raises
        // NewsApiException carrying that status.
        File.WriteAllText(file, "not json");
        var error = await Assert.ThrowsAsync<NewsApiException>(() => client.GetNewsAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
    }

    [Fact]
    public async Task The_update_check_reads_the_feed_folder()
    {
        var feed = Directory.CreateTempSubdirectory().FullName;
        var service = UpdateCheckService.CreateFromDirectory(feed);
        // Writes to the same v1.json each time, so the feed always holds just the latest published
        // release.
        void Publish(string version, string url) => File.WriteAllText(Path.Combine(feed, "v1.json"),
            $$"""{"version": "{{version}}", "downloadUrl": "{{url}}", "releaseNotes": "Fixes"}""");

        Publish("1.4.0", "https://downloads.example/VelteLio-Setup-1.4.0.exe");
        var newer = await service.CheckAsync("1.3.2");
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, newer.Status);
        // A three-part version is read with a fourth part of 0.
        Assert.Equal(new AppVersion(1, 4, 0, 0), newer.Update!.Version);
        // The setup file name is the last segment of the download URL.
        Assert.Equal("VelteLio-Setup-1.4.0.exe", UpdateInstallerDownloader.SetupFileNameFor(newer.Update.DownloadUrl));

        Assert.Equal(UpdateCheckStatus.UpToDate, (await service.CheckAsync("1.4.0")).Status);
        Publish("1.4.0.7", "https://downloads.example/VelteLio-Setup-1.4.0.7.exe");
        Assert.Equal(new AppVersion(1, 4, 0, 7), (await service.CheckAsync("1.4.0")).Update?.Version);
        // A running version newer than the feed gives NoReleaseInFeed rather than UpToDate.
        Assert.Equal(UpdateCheckStatus.NoReleaseInFeed, (await service.CheckAsync("2.0.0")).Status);

        // A plain http download URL makes the check fail, and the error message names https.
        Publish("1.5.0", "http://downloads.example/VelteLio-Setup-1.5.0.exe");
        var refused = await service.CheckAsync("1.4.0");
        Assert.Equal(UpdateCheckStatus.Failed, refused.Status);
        Assert.Contains("https", refused.ErrorMessage);
    }
}
