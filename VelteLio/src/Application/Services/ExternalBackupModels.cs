namespace VelteLio.Application.Services;

/// <summary>
/// Outcome of one external backup attempt; Skipped means none was due or configured.
/// </summary>
public sealed record ExternalBackupRunResult(bool Attempted, bool Succeeded, string? BackupPath, string? ErrorMessage)
{
    public static ExternalBackupRunResult Skipped() => new(false, false, null, null);
}

public sealed record ExternalBackupStatus(
    ExternalBackupHealth Health,
    DateTimeOffset? LastSuccessfulBackupUtc,
    string? DestinationRoot,
    string? ErrorMessage);

public sealed record DiscoveredExternalBackup(
    string BackupPath,
    string ProviderName,
    string TenantName,
    DateTimeOffset CreatedAt,
    string SourceFileName);
