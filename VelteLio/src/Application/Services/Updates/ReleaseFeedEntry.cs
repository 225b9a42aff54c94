namespace VelteLio.Application.Services.Updates;

/// <summary>One version entry from the static release feed.</summary>
public sealed record ReleaseFeedEntry(
    AppVersion Version,
    Uri DownloadUrl,
    string? ReleaseDate,
    string? ReleaseNotes);
