/*
 * Creates and tracks external backups of a tenant's data file, with per-tenant settings loaded and
 * saved through the settings service. Reminder methods count tenant opens and space out setup
 * prompts. Configure and Disable switch the feature on and off. GetStatus and IsBackupDue judge
 * state from stored timestamps and the data file's write times. CreateBackup builds a package in a
 * local temp folder, validates it, copies it to a temp file at the destination, validates it
 * again, moves it into place, prunes old packages and records success or failure. DiscoverBackups
 * scans every detected destination for readable packages.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace VelteLio.Application.Services;

public sealed class ExternalBackupService
{
    /// <summary>
    /// Minimum gap between two setup reminders, checked in ShouldOfferSetup.
    /// </summary>
    private static readonly TimeSpan ReminderInterval = TimeSpan.FromDays(14);
    /// <summary>
    /// Reminders start only from the third recorded open onward.
    /// </summary>
    private const int MinimumOpenCountBeforeReminder = 3;

    private readonly BackupService _backupService;
    private readonly AppSettingsService _settingsService;
    private readonly BackupDestinationDetector _destinationDetector;

    public ExternalBackupService(
        BackupService backupService,
        AppSettingsService settingsService,
        BackupDestinationDetector? destinationDetector = null)
    {
        _backupService = backupService;
        _settingsService = settingsService;
        // Uses a default detector when the caller injects none.
        _destinationDetector = destinationDetector ?? new BackupDestinationDetector();
    }

    public IReadOnlyList<BackupDestinationCandidate> DetectDestinations()
        => _destinationDetector.Detect();

    /// <summary>
    /// Marks that the selected tenant was opened. This is the durable counter
    /// used to decide whether setup reminders are appropriate.
    /// </summary>
    public ExternalBackupSettings RegisterTenantOpened(string tenantPath)
    {
        var settings = _settingsService.LoadExternalBackupSettings(tenantPath);
        // The record `with` produces an updated copy, which is saved immediately so the count
        // survives restarts; ShouldOfferSetup reads it.
        settings = settings with { OpenCount = settings.OpenCount + 1 };
        _settingsService.SaveExternalBackupSettings(tenantPath, settings);
        return settings;
    }

    public bool ShouldOfferSetup(string tenantPath, DateTimeOffset now)
    {
        var settings = _settingsService.LoadExternalBackupSettings(tenantPath);
        // Enabled tenants are never prompted; with a minimum of 3, an OpenCount of 2 returns false
        // and 3 continues.
        if (settings.Enabled || settings.OpenCount < MinimumOpenCountBeforeReminder)
            return false;

        // Null means no reminder was ever shown, so one is offered at once; otherwise a reminder
        // 13 days ago gives false and one 14 days ago gives true. Only MarkSetupReminderShown sets
        // this timestamp, so the prompt keeps being offered until that is called.
        return settings.LastReminderUtc is null || now - settings.LastReminderUtc.Value >= ReminderInterval;
    }

    public void MarkSetupReminderShown(string tenantPath, DateTimeOffset now)
    {
        // Only the reminder timestamp changes; every other stored field is carried over.
        var settings = _settingsService.LoadExternalBackupSettings(tenantPath) with { LastReminderUtc = now };
        _settingsService.SaveExternalBackupSettings(tenantPath, settings);
    }

    public void Configure(string tenantPath, string destinationRoot)
    {
        // Empty or whitespace input is rejected here, before GetFullPath sees it.
        if (string.IsNullOrWhiteSpace(destinationRoot))
            throw new ArgumentException(AppText.T("ExternalBackupDestinationRequired"), nameof(destinationRoot));

        // A relative path is resolved against the current working directory, so the stored root is
        // absolute.
        var normalized = Path.GetFullPath(destinationRoot);
        if (!Directory.Exists(normalized))
            throw new DirectoryNotFoundException(AppText.Format("ExternalBackupDestinationNotFound", normalized));

        // Reconfiguring clears the backup history and resets retention to the default; OpenCount
        // and LastReminderUtc are kept. Because LastSuccessfulBackupUtc becomes null, IsBackupDue
        // reports a backup as due right away.
        var settings = _settingsService.LoadExternalBackupSettings(tenantPath) with
        {
            Enabled = true,
            DestinationRoot = normalized,
            LastSuccessfulBackupUtc = null,
            LastAttemptUtc = null,
            LastError = null,
            RetentionCount = ExternalBackupSettings.DefaultRetentionCount
        };
        _settingsService.SaveExternalBackupSettings(tenantPath, settings);
    }

    public void Disable(string tenantPath)
    {
        // The destination and timestamps stay stored, but GetStatus, IsBackupDue and CreateBackup
        // all treat a disabled tenant as not configured.
        var settings = _settingsService.LoadExternalBackupSettings(tenantPath) with { Enabled = false, LastError = null };
        _settingsService.SaveExternalBackupSettings(tenantPath, settings);
    }

    public ExternalBackupStatus GetStatus(string tenantPath)
    {
        var settings = _settingsService.LoadExternalBackupSettings(tenantPath);
        // Checks run in a fixed order and the first match wins: not configured, destination
        // missing, failed, needs backup, healthy.
        if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.DestinationRoot))
            return new ExternalBackupStatus(
                ExternalBackupHealth.NotConfigured,
                settings.LastSuccessfulBackupUtc,
                settings.DestinationRoot,
                settings.LastError);

        if (!Directory.Exists(settings.DestinationRoot))
            return new ExternalBackupStatus(
                ExternalBackupHealth.DestinationUnavailable,
                settings.LastSuccessfulBackupUtc,
                settings.DestinationRoot,
                settings.LastError);

        // Failed applies only when an error is stored and the last attempt is newer than the last
        // success. Example: success at 10:00 and a failed attempt at 11:00 gives Failed; a later
        // success clears LastError and lifts this state.
        if (!string.IsNullOrWhiteSpace(settings.LastError)
            && settings.LastAttemptUtc is not null
            && (settings.LastSuccessfulBackupUtc is null
                || settings.LastAttemptUtc > settings.LastSuccessfulBackupUtc))
        {
            return new ExternalBackupStatus(
                ExternalBackupHealth.Failed,
                settings.LastSuccessfulBackupUtc,
                settings.DestinationRoot,
                settings.LastError);
        }

        // The pattern matches when no success is recorded and otherwise binds lastSuccess; a data
        // file written after that time also needs a backup.
        if (settings.LastSuccessfulBackupUtc is not { } lastSuccess ||
            HasChangedSince(tenantPath, lastSuccess))
        {
            return new ExternalBackupStatus(
                ExternalBackupHealth.NeedsBackup,
                settings.LastSuccessfulBackupUtc,
                settings.DestinationRoot,
                settings.LastError);
        }

        return new ExternalBackupStatus(
            ExternalBackupHealth.Healthy,
            settings.LastSuccessfulBackupUtc,
            settings.DestinationRoot,
            settings.LastError);
    }

    /// <summary>
    /// A daily backup is due when no successful backup exists yet,
    /// or when the tenant has observed changes since the last successful backup
    /// and the last successful backup belongs to a previous local day.
    /// </summary>
    public bool IsBackupDue(string tenantPath, DateTimeOffset now)
    {
        var settings = _settingsService.LoadExternalBackupSettings(tenantPath);
        if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.DestinationRoot))
            return false;

        // The first backup is due whatever the day or change state.
        if (settings.LastSuccessfulBackupUtc is null)
            return true;

        // An unchanged tenant is never due, which keeps identical packages from piling up.
        if (!HasChangedSince(tenantPath, settings.LastSuccessfulBackupUtc.Value))
            return false;

        // Dates are compared in local time. A success at 23:50 yesterday and now at 00:10 today
        // makes a backup due if data changed; a success at 08:00 today defers it to tomorrow.
        var localNow = now.ToLocalTime();
        var lastSuccessLocal = settings.LastSuccessfulBackupUtc.Value.ToLocalTime();
        return lastSuccessLocal.Date < localNow.Date;
    }

    /// <summary>
    /// Runs at most one successful backup per local day. If the tenant has not
    /// changed since the last successful backup, no new duplicate file is created.
    /// </summary>
    public ExternalBackupRunResult BackupIfRequired(string tenantPath, DateTimeOffset now)
    {
        // Manual callers can use CreateBackup directly to skip the due check.
        if (!IsBackupDue(tenantPath, now))
            return ExternalBackupRunResult.Skipped();

        return CreateBackup(tenantPath, now);
    }

    public ExternalBackupRunResult CreateBackup(string tenantPath, DateTimeOffset now)
    {
        var settings = _settingsService.LoadExternalBackupSettings(tenantPath);
        if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.DestinationRoot))
            return ExternalBackupRunResult.Skipped();

        // Stored timestamps are UTC, while file names below use local time.
        var attemptTime = now.ToUniversalTime();
        if (!Directory.Exists(settings.DestinationRoot))
            return SaveFailure(tenantPath, settings, attemptTime, AppText.T("ExternalBackupDestinationUnavailable"));

        // The instance id keeps two tenants with the same file name but different paths in
        // separate folders.
        var tenantName = SafeDirectoryName(Path.GetFileNameWithoutExtension(tenantPath));
        var instanceId = StableTenantId(tenantPath);
        // Layout is <root>/VelteLio/Backups/<name>_<8 hex chars>, so DiscoverBackups finds it by
        // searching below VelteLio/Backups.
        var targetDirectory = Path.Combine(settings.DestinationRoot, "VelteLio", "Backups", tenantName + "_" + instanceId);
        // Names have one-second resolution; a clash with an existing file is handled before the
        // move.
        var fileName = tenantName + "_" + now.ToLocalTime().ToString("yyyyMMdd_HHmmss") + BackupService.BackupExtension;
        var finalPath = Path.Combine(targetDirectory, fileName);
        // The GUID suffix keeps concurrent runs from sharing a temp file, and the name matches the
        // pattern that CleanupStaleTemporaryBackups removes.
        var temporaryPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Building locally first means the destination only ever receives a package that has
        // already passed validation.
        var localTemporaryDirectory = Path.Combine(Path.GetTempPath(), "veltelio-external-backup-" + Guid.NewGuid().ToString("N"));
        var localTemporaryPath = Path.Combine(localTemporaryDirectory, Path.GetFileName(finalPath));

        try
        {
            Directory.CreateDirectory(localTemporaryDirectory);
            Directory.CreateDirectory(targetDirectory);
            // Only leftovers at least one day old are removed, so another run's fresh temp file is
            // left alone.
            CleanupStaleTemporaryBackups(targetDirectory, tenantName, now);

            _backupService.CreateBackupFromTenant(tenantPath, localTemporaryPath);
            BackupService.ValidateBackupPackage(localTemporaryPath);

            File.Copy(localTemporaryPath, temporaryPath, overwrite: true);
            var sourceSize = new FileInfo(localTemporaryPath).Length;
            var copiedSize = new FileInfo(temporaryPath).Length;
            // A size mismatch catches a truncated copy before the slower package validation of the
            // copied file runs.
            if (sourceSize != copiedSize)
                throw new IOException(AppText.T("ExternalBackupCopySizeMismatch"));
            BackupService.ValidateBackupPackage(temporaryPath);

            // Two runs in the same second get a GUID-suffixed name. File.Move without overwrite
            // throws if the target appeared in between, and that case is recorded as a failure.
            if (File.Exists(finalPath))
            {
                finalPath = Path.Combine(targetDirectory, $"{tenantName}_{now.ToLocalTime():yyyyMMdd_HHmmss}_{Guid.NewGuid():N}{BackupService.BackupExtension}");
            }
            File.Move(temporaryPath, finalPath);

            // Pruning runs after the move so the new package counts among the kept files.
            CleanupOldBackups(targetDirectory, tenantName, settings.RetentionCount);

            // Attempt and success share one timestamp, so GetStatus's Failed check cannot match
            // afterwards.
            var successSettings = settings with
            {
                LastAttemptUtc = attemptTime,
                LastSuccessfulBackupUtc = attemptTime,
                LastError = null
            };
            _settingsService.SaveExternalBackupSettings(tenantPath, successSettings);
            AppLog.Info($"External tenant backup created. TenantFile={Path.GetFileName(tenantPath)}, BackupFile={Path.GetFileName(finalPath)}");
            return new ExternalBackupRunResult(true, true, finalPath, null);
        }
        catch (Exception ex)
        {
            // Every exception is logged and stored as a failure result rather than rethrown; the
            // previous success timestamp is kept.
            AppLog.Error("External tenant backup failed.", ex);
            return SaveFailure(tenantPath, settings, attemptTime, ex.Message);
        }
        finally
        {
            // After a successful move nothing remains at temporaryPath, so this only removes a
            // partial copy left by a failed run.
            TryDelete(temporaryPath);
            TryDeleteDirectory(localTemporaryDirectory);
        }
    }

    public IReadOnlyList<DiscoveredExternalBackup> DiscoverBackups()
    {
        var backups = new List<DiscoveredExternalBackup>();
        foreach (var destination in DetectDestinations())
        {
            // Each candidate is searched under the same relative folder that CreateBackup writes
            // to.
            var backupRoot = Path.Combine(destination.Path, "VelteLio", "Backups");
            if (!Directory.Exists(backupRoot))
                continue;

            string[] files;
            try
            {
                // The search spans subfolders, so packages of every tenant are found, capped at
                // 1,000 files per destination.
                files = Directory.EnumerateFiles(backupRoot, "*" + BackupService.BackupExtension, SearchOption.AllDirectories)
                    .Take(1_000)
                    .ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable destination is skipped and the remaining destinations are still
                // scanned.
                AppLog.Debug($"Could not enumerate external backups in '{backupRoot}': {ex.Message}");
                continue;
            }
            catch (Exception ex)
            {
                AppLog.Error("Unexpected failure while enumerating external backups.", ex);
                continue;
            }

            foreach (var file in files)
            {
                try
                {
                    // Metadata comes from the package itself, not from the file name; invalid
                    // packages are logged and left out.
                    var info = BackupService.ReadBackupInfo(file);
                    backups.Add(new DiscoveredExternalBackup(
                        file,
                        destination.ProviderName,
                        Path.GetFileNameWithoutExtension(info.SourceFileName),
                        ToUtcOffset(info.CreatedUtc),
                        info.SourceFileName));
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    AppLog.Debug($"Ignoring invalid external backup '{file}': {ex.Message}");
                }
                catch (Exception ex)
                {
                    AppLog.Error("Unexpected failure while inspecting an external backup package.", ex);
                }
            }
        }

        // Destinations that resolve to the same folder would list a file twice, so entries are
        // deduplicated by full path, case-insensitively, and sorted newest first.
        return backups
            .GroupBy(x => Path.GetFullPath(x.BackupPath), StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderByDescending(x => x.CreatedAt)
            .ToArray();
    }

    private ExternalBackupRunResult SaveFailure(
        string tenantPath,
        ExternalBackupSettings settings,
        DateTimeOffset attemptTime,
        string errorMessage)
    {
        // LastSuccessfulBackupUtc is kept unchanged, so the newer attempt time makes GetStatus
        // report Failed.
        var failedSettings = settings with { LastAttemptUtc = attemptTime, LastError = errorMessage };
        _settingsService.SaveExternalBackupSettings(tenantPath, failedSettings);
        return new ExternalBackupRunResult(Attempted: true, Succeeded: false, BackupPath: null, ErrorMessage: errorMessage);
    }

    private static bool HasChangedSince(string tenantPath, DateTimeOffset timestamp)
    {
        var mainChanged = File.GetLastWriteTimeUtc(tenantPath);
        // Writes may land in the companion "-wal" file before the main file, so the newer of the
        // two write times counts.
        var walPath = tenantPath + "-wal";
        if (File.Exists(walPath))
        {
            var walChanged = File.GetLastWriteTimeUtc(walPath);
            if (walChanged > mainChanged)
                mainChanged = walChanged;
        }

        // Only a strictly later write counts; a write at exactly the backup time is not a change.
        return mainChanged > timestamp.UtcDateTime;
    }

    private static void CleanupStaleTemporaryBackups(
        string targetDirectory,
        string safeTenantName,
        DateTimeOffset now)
    {
        // For tenant name "Acme" this matches files named Acme_*, then the backup extension, then
        // a suffix and .tmp, only in the tenant's own folder.
        foreach (var staleFile in Directory.EnumerateFiles(
                     targetDirectory,
                     safeTenantName + "_*" + BackupService.BackupExtension + ".*.tmp",
                     SearchOption.TopDirectoryOnly))
        {
            try
            {
                var age = now.UtcDateTime - File.GetLastWriteTimeUtc(staleFile);
                // Temp files younger than one day are kept because a run may still be using them.
                if (age >= TimeSpan.FromDays(1))
                    File.Delete(staleFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Debug($"Could not delete stale temporary external backup '{staleFile}': {ex.Message}");
            }
            catch (Exception ex)
            {
                AppLog.Error("Unexpected failure while deleting a stale temporary external backup.", ex);
            }
        }
    }

    private static void CleanupOldBackups(string targetDirectory, string safeTenantName, int retentionCount)
    {
        // A stored retention of zero or less falls back to 30.
        var keep = retentionCount <= 0 ? ExternalBackupSettings.DefaultRetentionCount : retentionCount;
        // Files are ordered newest first by creation time, then by write time. With 32 packages
        // and keep 30, the two oldest are deleted.
        var oldFiles = Directory.EnumerateFiles(targetDirectory, safeTenantName + "_*" + BackupService.BackupExtension, SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(x => x.CreationTimeUtc)
            .ThenByDescending(x => x.LastWriteTimeUtc)
            .ToArray()
            .Skip(keep);

        foreach (var file in oldFiles)
        {
            try
            {
                // A failed deletion is logged and the remaining files are still processed.
                file.Delete();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Debug($"Could not delete old external backup '{file.FullName}': {ex.Message}");
            }
            catch (Exception ex)
            {
                AppLog.Error("Unexpected failure while deleting an old external backup.", ex);
            }
        }
    }

    private static string StableTenantId(string tenantPath)
    {
        // Uppercasing makes paths that differ only in case map to the same id; the same path
        // always yields the same folder across runs.
        var normalized = Path.GetFullPath(tenantPath).ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Only the first 4 hash bytes are used, giving 8 lowercase hex characters.
        return Convert.ToHexString(bytes.AsSpan(0, 4)).ToLowerInvariant();
    }

    private static DateTimeOffset ToUtcOffset(DateTime value) =>
        new(value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc));

    private static string SafeDirectoryName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes an underscore; a blank result falls back to
        // "Mandant".
        var chars = value.Select(c => invalid.Contains(c) ? '_' : c).ToArray();
        var text = new string(chars).Trim();
        return string.IsNullOrWhiteSpace(text) ? "Mandant" : text;
    }

    private static void TryDelete(string path)
    {
        // Cleanup never throws, so it cannot replace the result or exception coming from
        // CreateBackup.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Debug("Temporary external backup file cleanup skipped: " + ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error("Unexpected failure while cleaning up a temporary external backup file.", ex);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        // The directory is deleted recursively, together with the locally built package.
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Debug("Temporary external backup directory cleanup skipped: " + ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error("Unexpected failure while cleaning up a temporary external backup directory.", ex);
        }
    }
}

/// <summary>
/// Per-tenant state persisted by the settings service; ExternalBackupService always changes it
/// through `with` copies followed by a save.
/// </summary>
public sealed record ExternalBackupSettings(
    bool Enabled,
    string? DestinationRoot,
    DateTimeOffset? LastSuccessfulBackupUtc,
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastReminderUtc,
    int OpenCount,
    int RetentionCount,
    string? LastError)
{
    /// <summary>
    /// Used both for new settings and whenever a stored retention is not positive.
    /// </summary>
    public const int DefaultRetentionCount = 30;
    /// <summary>
    /// Starting state before any configuration: disabled, no destination, counters at zero.
    /// </summary>
    public static ExternalBackupSettings Default { get; } = new(
        Enabled: false,
        DestinationRoot: null,
        LastSuccessfulBackupUtc: null,
        LastAttemptUtc: null,
        LastReminderUtc: null,
        OpenCount: 0,
        RetentionCount: DefaultRetentionCount,
        LastError: null);
}

/// <summary>
/// ProviderName is copied into each DiscoveredExternalBackup, and Path is the root searched for the
/// VelteLio/Backups folder.
/// </summary>
public sealed record BackupDestinationCandidate(string ProviderName, string Path);
