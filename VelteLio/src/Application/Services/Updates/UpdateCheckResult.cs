namespace VelteLio.Application.Services.Updates;

/// <summary>
/// Result of comparing the running build against the published release feed.
/// </summary>
public sealed record UpdateCheckResult(
    AppVersion CurrentVersion,
    UpdateCheckStatus Status,
    ReleaseFeedEntry? Update,
    ReleaseFeedEntry? Upgrade,
    string? ErrorMessage);
