/*
 * Packages a SQLite tenant database into a zip archive that holds a JSON manifest and a consistent
 * snapshot of the database, and restores such archives into a tenant file. Backups never zip the
 * live file: SQLite's online backup first copies it into a temporary folder. Validation and
 * restore share one pipeline. Each reads and checks the manifest, extracts the database entry plus
 * an optional WAL entry, snapshots it again, then runs an integrity check and a schema-support
 * check. Restore also locks the destination, writes a safety backup of an existing destination and
 * swaps the staged file in. Temporary folders are deleted in finally blocks, and a failed delete
 * is logged rather than thrown.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Application.Services;

public sealed class BackupService
{
    /// <summary>
    /// Used to name automatic backups and to force the extension on manual destinations. Restore
    /// refuses any file that does not end with it, compared case-insensitively.
    /// </summary>
    public const string BackupExtension = ".qrfbackup";
    /// <summary>
    /// ReadManifest requires an exact ordinal match on this value and an exact match on the version
    /// below, so changing either makes every existing backup fail validation.
    /// </summary>
    private const string BackupFormat = "veltelio-tenant-backup";
    private const int BackupFormatVersion = 1;
    private const string ManifestEntryName = "manifest.json";
    private const string TenantEntryName = "tenant.qrfdb";
    /// <summary>
    /// CreateBackupPackage writes no entry under this name. When an archive carries one, restore
    /// and validation extract it beside the database as its WAL file before the snapshot is taken.
    /// </summary>
    private const string TenantWalEntryName = "tenant.qrfdb-wal";

    /// <summary>
    /// Used only to find the currently opened database path for manual backups.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;

    public BackupService(SqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Returns null instead of throwing when the tenant file is missing or its folder cannot be
    /// found. The backup goes into a Backups subfolder next to the tenant, named from local time to
    /// the second, such as acme_yyyyMMdd_HHmmss.qrfbackup. Two calls within the same second produce
    /// the same name, and CreateBackupPackage deletes the existing file, so the later backup
    /// replaces the earlier one.
    /// </summary>
    public string? CreateAutomaticBackup(string tenantPath)
    {
        if (!File.Exists(tenantPath))
        {
            return null;
        }

        // Resolving the full path first means a bare relative file name still yields a folder.
        var folder = Path.GetDirectoryName(Path.GetFullPath(tenantPath));
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        var backupFolder = Path.Combine(folder, "Backups");
        Directory.CreateDirectory(backupFolder);

        var fileName = Path.GetFileNameWithoutExtension(tenantPath);
        var target = Path.Combine(backupFolder, $"{fileName}_{DateTime.Now:yyyyMMdd_HHmmss}{BackupExtension}");
        CreateBackupPackage(tenantPath, target);
        AppLog.Info(
            $"Automatic tenant backup created. TenantFile={Path.GetFileName(tenantPath)}, " +
            $"BackupFile={Path.GetFileName(target)}");
        return target;
    }

    /// <summary>
    /// Backs up whichever tenant the factory currently has open, and throws when none is open.
    /// </summary>
    public string CreateManualBackup(string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(_factory.CurrentDatabasePath))
        {
            throw new InvalidOperationException(AppText.T("ErrorNoTenantOpenedShort"));
        }

        // ChangeExtension replaces any existing extension, so "save.zip" becomes "save.qrfbackup"
        // and "save" becomes "save.qrfbackup".
        var target = EnsureBackupExtension(destinationPath);
        CreateBackupPackage(_factory.CurrentDatabasePath!, target);
        AppLog.Info(
            $"Manual tenant backup created. TenantFile={Path.GetFileName(_factory.CurrentDatabasePath)}, " +
            $"BackupFile={Path.GetFileName(target)}");
        return target;
    }

    /// <summary>
    /// Same packaging as the other entry points for any tenant path, but without logging.
    /// </summary>
    public string CreateBackupFromTenant(string tenantPath, string destinationPath)
    {
        var target = EnsureBackupExtension(destinationPath);
        CreateBackupPackage(tenantPath, target);
        return target;
    }

    /// <summary>
    /// Runs the full restore pipeline against a throwaway temporary folder, so a package can be
    /// checked without touching any tenant. It throws FileNotFoundException or InvalidDataException
    /// on failure. Unlike restore, it does not require the backup extension.
    /// </summary>
    public static void ValidateBackupPackage(string backupPath)
    {
        var fullBackupPath = Path.GetFullPath(backupPath);
        if (!File.Exists(fullBackupPath))
        {
            throw new FileNotFoundException(AppText.T("TenantFileNotFound"), fullBackupPath);
        }

        using var archive = ZipFile.OpenRead(fullBackupPath);
        ValidateManifest(archive);

        var tenantEntry = archive.GetEntry(TenantEntryName)
            ?? throw new InvalidDataException(AppText.T("BackupInvalidMissingTenant"));

        var validationFolder = Path.Combine(
            Path.GetTempPath(),
            "veltelio-backup-validation-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(validationFolder);

        try
        {
            var extractedTenantPath = Path.Combine(validationFolder, TenantEntryName);
            tenantEntry.ExtractToFile(extractedTenantPath, true);
            ExtractOptionalEntry(archive, TenantWalEntryName, extractedTenantPath + "-wal");

            // Snapshotting into a second file passes the extracted database and any WAL through
            // SQLite's backup, which matches the file restore would install.
            var validationPath = Path.Combine(validationFolder, "validated.qrfdb");
            CreateSqliteSnapshot(extractedTenantPath, validationPath);
            ValidateSqliteSnapshot(validationPath);
        }
        finally
        {
            // A failed cleanup is only logged, so it cannot replace a validation exception already
            // in flight.
            try
            {
                Directory.Delete(validationFolder, true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not delete the temporary backup validation directory.", ex);
            }
        }
    }

    /// <summary>
    /// Reads only the manifest and does not check the database entry. A missing or mismatched
    /// manifest throws InvalidDataException.
    /// </summary>
    public static QrfBackupInfo ReadBackupInfo(string backupPath)
    {
        using var archive = ZipFile.OpenRead(Path.GetFullPath(backupPath));
        var manifest = ReadManifest(archive);
        return new QrfBackupInfo(manifest.CreatedUtc, manifest.SourceFileName);
    }

    /// <summary>
    /// Stellt ein klassisches VelteLio-Backup im angegebenen Zielpfad wieder her.
    /// </summary>
    /// <param name="backupPath">Vollständiger Pfad zum Backup (.qrfbackup).</param>
    /// <param name="destinationTenantPath">Zielpfad der wiederherzustellenden Datei.</param>
    /// <returns>Pfad der wiederhergestellten .qrfdb-Datei.</returns>
    /// <exception cref="FileNotFoundException">Wenn das Backup nicht gefunden wird.</exception>
    /// <exception cref="InvalidOperationException">Wenn die Datei kein klassisches VelteLio-Backup ist.</exception>
    public static string RestoreBackupPackage(string backupPath, string destinationTenantPath)
    {
        return RestoreBackupPackage(backupPath, destinationTenantPath, out _);
    }

    /// <summary>
    /// Stellt ein Backup im angegebenen Zielpfad wieder her und meldet ein
    /// vorab erzeugtes Sicherheitsbackup zurück.
    /// </summary>
    public static string RestoreBackupPackage(string backupPath, string destinationTenantPath, out string? safetyBackupPath)
    {
        // The out value is assigned before any check, so it stays null on every path that creates
        // no safety backup.
        safetyBackupPath = null;
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            throw new ArgumentException(AppText.T("BackupPathRequired"), nameof(backupPath));
        }

        if (string.IsNullOrWhiteSpace(destinationTenantPath))
        {
            throw new ArgumentException(AppText.T("ErrorSqlitePathRequired"), nameof(destinationTenantPath));
        }

        var fullBackupPath = Path.GetFullPath(backupPath);
        if (!File.Exists(fullBackupPath))
        {
            throw new FileNotFoundException(AppText.T("TenantFileNotFound"), fullBackupPath);
        }

        // Checked against the full path, case-insensitively, so ".QRFBACKUP" is accepted.
        if (!fullBackupPath.EndsWith(BackupExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(AppText.T("BackupRestoreRequiresQrfBackup"));
        }

        AppLog.Warning(
            $"Tenant restore started. BackupFile={Path.GetFileName(fullBackupPath)}, " +
            $"DestinationFile={Path.GetFileName(destinationTenantPath)}");

        var target = Path.GetFullPath(destinationTenantPath);

        // Nur sicherstellen, dass die Zieldatei die bekannte VelteLio-Dateiendung trägt.
        if (!TenantService.HasSupportedTenantExtension(target))
        {
            // The extension is appended, not substituted, so "data.bak" becomes "data.bak.qrfdb".
            target += ".qrfdb";
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // The manifest and the tenant entry are checked before any lock or safety backup, so a
        // malformed package fails before the destination is touched.
        using var archive = ZipFile.OpenRead(fullBackupPath);
        ValidateManifest(archive);

        var tenantEntry = archive.GetEntry(TenantEntryName)
            ?? throw new InvalidDataException(AppText.T("BackupInvalidMissingTenant"));

        // The lock is only taken when the destination exists. It stays held until the method
        // returns, covering both the safety backup and the replace.
        using var tenantLock = new TenantLockService();
        if (File.Exists(target))
        {
            try
            {
                tenantLock.AcquireWriteLock(target);
            }
            catch (TenantLockedException ex)
            {
                throw new IOException(AppText.T("BackupRestoreDestinationInUse"), ex);
            }

            // The lock alone does not prove that no other handle is open. This check opens the
            // file with no sharing to confirm it.
            EnsureDestinationExclusive(target);
            // The safety backup is written before the database is integrity-checked. If
            // ReplaceWithSqliteSnapshot then rejects the package, the destination is unchanged but
            // the safety backup remains.
            safetyBackupPath = CreatePreRestoreBackup(target);
        }

        var temporaryFolder = Path.Combine(
            Path.GetTempPath(),
            "veltelio-restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryFolder);

        try
        {
            var temporaryTenantPath = Path.Combine(temporaryFolder, TenantEntryName);
            tenantEntry.ExtractToFile(temporaryTenantPath, true);
            ExtractOptionalEntry(archive, TenantWalEntryName, temporaryTenantPath + "-wal");
            // Validates the staged copy before it replaces the destination, so a corrupt or
            // unsupported database never overwrites the target.
            ReplaceWithSqliteSnapshot(temporaryTenantPath, target);
        }
        finally
        {
            try
            {
                Directory.Delete(temporaryFolder, true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not delete the temporary restore directory.", ex);
            }
        }

        AppLog.Info($"Tenant restore completed. DestinationFile={Path.GetFileName(target)}");
        return target;
    }

    /// <summary>
    /// Adds milliseconds to the name, as in acme_before-restore_yyyyMMdd_HHmmss_fff.qrfbackup, so
    /// repeated restores in one second keep separate safety copies.
    /// </summary>
    private static string CreatePreRestoreBackup(string tenantPath)
    {
        var folder = Path.Combine(Path.GetDirectoryName(tenantPath)!, "Backups");
        Directory.CreateDirectory(folder);

        var fileName = Path.GetFileNameWithoutExtension(tenantPath);
        var target = Path.Combine(
            folder,
            $"{fileName}_before-restore_{DateTime.Now:yyyyMMdd_HHmmss_fff}{BackupExtension}");

        CreateBackupPackage(tenantPath, target);
        AppLog.Warning(
            $"Safety backup created before restore. TenantFile={Path.GetFileName(tenantPath)}, " +
            $"BackupFile={Path.GetFileName(target)}");
        return target;
    }

    /// <summary>
    /// The snapshot is staged in the destination's own folder, so the final replace stays within
    /// one directory. The order is snapshot, validate, recheck exclusivity, swap, then drop the old
    /// sidecars. A failure before the swap leaves the destination untouched.
    /// </summary>
    internal static void ReplaceWithSqliteSnapshot(string sourcePath, string destinationPath)
    {
        var fullSourcePath = Path.GetFullPath(sourcePath);
        var fullDestinationPath = Path.GetFullPath(destinationPath);
        var destinationFolder = Path.GetDirectoryName(fullDestinationPath) ?? throw new InvalidOperationException(AppText.T("ErrorSqlitePathRequired"));
        Directory.CreateDirectory(destinationFolder);
        var stagedPath = Path.Combine(destinationFolder, $".restore-{Guid.NewGuid():N}.tmp");

        try
        {
            CreateSqliteSnapshot(fullSourcePath, stagedPath);
            ValidateSqliteSnapshot(stagedPath);
            EnsureDestinationExclusive(fullDestinationPath);
            AtomicReplace(stagedPath, fullDestinationPath);
            // A leftover -wal or -shm file from the replaced database would otherwise sit beside
            // the new file, and SQLite could apply it to the new database.
            DeleteSqliteSidecars(fullDestinationPath);
        }
        finally
        {
            // After a successful swap the staged file no longer exists, and TryDelete skips it.
            // These calls matter only after a failure.
            TryDelete(stagedPath);
            TryDelete(stagedPath + "-wal");
            TryDelete(stagedPath + "-shm");
        }
    }

    /// <summary>
    /// Validates the source, prepares the target, snapshots the database into a temp folder, then
    /// writes the manifest entry followed by the snapshot entry. Relative paths are resolved
    /// against the current directory.
    /// </summary>
    private static void CreateBackupPackage(string tenantPath, string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(tenantPath))
        {
            throw new ArgumentException(AppText.T("ErrorSqlitePathRequired"), nameof(tenantPath));
        }

        var fullTenantPath = Path.GetFullPath(tenantPath);
        if (!File.Exists(fullTenantPath))
        {
            throw new FileNotFoundException(AppText.T("TenantFileNotFound"), fullTenantPath);
        }

        var target = EnsureBackupExtension(destinationPath);
        var directory = Path.GetDirectoryName(target);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ZipFile.Open in Create mode fails when the file already exists, so an earlier backup at
        // this path is deleted first.
        if (File.Exists(target))
        {
            File.Delete(target);
        }

        // Zipping a snapshot rather than the tenant file gives a consistent copy even while the
        // tenant is open elsewhere.
        var snapshotFolder = Path.Combine(
            Path.GetTempPath(),
            "veltelio-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(snapshotFolder);

        try
        {
            var snapshotPath = Path.Combine(snapshotFolder, TenantEntryName);
            CreateSqliteSnapshot(fullTenantPath, snapshotPath);

            using var archive = ZipFile.Open(target, ZipArchiveMode.Create);
            // CreatedUtc is UTC, while the backup file names use local time.
            var manifest = new QrfBackupManifest(
                Format: BackupFormat,
                FormatVersion: BackupFormatVersion,
                CreatedUtc: DateTime.UtcNow,
                SourceFileName: Path.GetFileName(fullTenantPath));

            var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
            using (var manifestStream = manifestEntry.Open())
            using (var manifestWriter = new StreamWriter(manifestStream, new System.Text.UTF8Encoding(false)))
            {
                manifestWriter.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
            }

            AddFileToArchive(archive, snapshotPath, TenantEntryName);
            AppLog.Debug(
                $"Backup package written. SourceFile={Path.GetFileName(fullTenantPath)}, " +
                $"BackupFile={Path.GetFileName(target)}");
        }
        finally
        {
            try
            {
                Directory.Delete(snapshotFolder, true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not delete the temporary backup snapshot directory.", ex);
            }
        }
    }

    /// <summary>
    /// Always returns a full path. A path that already ends with the extension, in any case, is
    /// returned unchanged.
    /// </summary>
    private static string EnsureBackupExtension(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.EndsWith(BackupExtension, StringComparison.OrdinalIgnoreCase))
        {
            return Path.ChangeExtension(fullPath, BackupExtension);
        }

        return fullPath;
    }

    /// <summary>
    /// Opens the source read-only and the target with create rights, then copies the whole database
    /// through SQLite's online backup. Pooling is off and the pools are cleared, so both files are
    /// released when the connections are disposed and callers can move or delete them right away.
    /// </summary>
    internal static void CreateSqliteSnapshot(string sourcePath, string snapshotPath)
    {
        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true,
            Pooling = false
        };

        var targetBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = snapshotPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            Pooling = false
        };

        using var source = new SqliteConnection(sourceBuilder.ToString());
        using var target = new SqliteConnection(targetBuilder.ToString());
        source.Open();
        target.Open();

        // Overwrites whatever the target file held with the full contents of the source.
        source.BackupDatabase(target);

        SqliteConnection.ClearPool(source);
        SqliteConnection.ClearPool(target);
    }

    /// <summary>
    /// Throws InvalidDataException when the integrity check fails or the schema is unsupported or
    /// too new. Callers therefore handle a single exception type for an unusable package.
    /// </summary>
    private static void ValidateSqliteSnapshot(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            ForeignKeys = true,
            Pooling = false
        };

        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        using var quickCheck = connection.CreateCommand();
        quickCheck.CommandText = "PRAGMA quick_check;";
        // ExecuteScalar reads only the first row. A healthy database returns a single "ok", and a
        // damaged one returns its first error message instead.
        var result = quickCheck.ExecuteScalar()?.ToString();
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(AppText.T("BackupInvalidTenantDatabase"));
        }

        try
        {
            MigrationService.EnsureSupportedTenantFile(connection);
        }
        catch (Exception ex) when (ex is UnsupportedTenantDatabaseException or DatabaseSchemaTooNewException)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    /// <summary>
    /// A missing file passes. Otherwise the file is opened with FileShare.None and closed at once.
    /// If any other handle holds it, the open fails and is rethrown as an IOException with the
    /// in-use message.
    /// </summary>
    private static void EnsureDestinationExclusive(string destinationPath)
    {
        if (!File.Exists(destinationPath))
        {
            return;
        }

        try
        {
            using var _ = new FileStream(
                destinationPath,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException ex)
        {
            AppLog.Error("Restore destination could not be opened exclusively.", ex);
            throw new IOException(AppText.T("BackupRestoreDestinationInUse"), ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLog.Error("Restore destination access was denied while checking exclusivity.", ex);
            throw new IOException(AppText.T("BackupRestoreDestinationInUse"), ex);
        }
    }

    /// <summary>
    /// File.Replace runs with no backup file and ignores metadata-merge errors. When there is no
    /// destination, a plain move installs the staged file.
    /// </summary>
    private static void AtomicReplace(string stagedPath, string destinationPath)
    {
        if (File.Exists(destinationPath))
        {
            File.Replace(stagedPath, destinationPath, null, true);
            return;
        }

        File.Move(stagedPath, destinationPath);
    }

    private static void DeleteSqliteSidecars(string databasePath)
    {
        TryDelete(databasePath + "-wal");
        TryDelete(databasePath + "-shm");
    }

    /// <summary>
    /// Delete errors are logged and swallowed, so cleanup never masks the caller's outcome.
    /// </summary>
    private static void TryDelete(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            AppLog.Error($"Could not delete temporary/stale SQLite file {Path.GetFileName(path)}.", ex);
        }
    }

    private static void AddFileToArchive(ZipArchive archive, string sourcePath, string entryName)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        // Sharing is allowed for read, write and delete, so other open handles on the snapshot do
        // not block copying it.
        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var target = entry.Open();
        source.CopyTo(target);
    }

    private static void ExtractOptionalEntry(ZipArchive archive, string entryName, string destinationPath)
    {
        var entry = archive.GetEntry(entryName);
        if (entry is null)
        {
            return;
        }

        // Overwrites any existing file at the destination.
        entry.ExtractToFile(destinationPath, true);
    }

    private static void ValidateManifest(ZipArchive archive)
    {
        _ = ReadManifest(archive);
    }

    /// <summary>
    /// A missing entry, JSON null, a wrong format or a wrong version all produce the same
    /// InvalidDataException. Default deserializer options match property names case-sensitively,
    /// and this agrees with the default-cased names CreateBackupPackage writes.
    /// </summary>
    private static QrfBackupManifest ReadManifest(ZipArchive archive)
    {
        var manifestEntry = archive.GetEntry(ManifestEntryName)
            ?? throw new InvalidDataException(AppText.T("BackupInvalidManifest"));
        using var manifestStream = manifestEntry.Open();
        var manifest = JsonSerializer.Deserialize<QrfBackupManifest>(manifestStream)
            ?? throw new InvalidDataException(AppText.T("BackupInvalidManifest"));
        if (!string.Equals(manifest.Format, BackupFormat, StringComparison.Ordinal) ||
            manifest.FormatVersion != BackupFormatVersion)
        {
            throw new InvalidDataException(AppText.T("BackupInvalidManifest"));
        }

        return manifest;
    }

    private sealed record QrfBackupManifest(
        string Format,
        int FormatVersion,
        DateTime CreatedUtc,
        string SourceFileName);
}

/// <summary>
/// The public view of a manifest, exposing only its creation time and source file name.
/// </summary>
public sealed record QrfBackupInfo(
    DateTime CreatedUtc,
    string SourceFileName);
