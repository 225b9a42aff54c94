/*
 * Keeps one database file under the tenants directory and records that it was created with three
 * copies of one encoded manifest: a manifest file and a state file beside the database and, on
 * Windows, a per-user registry value. OpenOrCreateManagedTenant reads all three markers, refuses
 * to go on when any marker exists but the database is gone, creates the database when it is
 * missing or empty, and then rewrites every marker. Adopting an external file or restoring a
 * backup replaces the database first and then writes a fresh manifest with a new tenant id.
 * Manifests are stored as JSON, DPAPI-protected on Windows when that works and plain Base64
 * otherwise, with a prefix naming the form.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VelteLio.Application.Services;

/// <summary>
/// Keeps the single managed tenant database in <see cref="AppDataPaths.TenantsDirectory"/> and tracks its
/// creation through marker files and a per-user registry value.
/// </summary>
public sealed class ManagedTenantService
{
    public const string TenantFileName = "tenant.qrfdb";
    public const string ManifestFileName = "tenant.manifest";
    public const string StateFileName = "tenant.state";

    private const string RegistryValueName = "ManagedTenantState";
    /// <summary>
    /// The prefix tells DecodeManifest which encoding follows; a value with neither prefix is read
    /// as plain Base64.
    /// </summary>
    private const string ProtectedPrefix = "DPAPI:";
    private const string LegacyPrefix = "B64:";
    private readonly TenantService _tenantService;

    public ManagedTenantService(TenantService tenantService)
    {
        _tenantService = tenantService;
    }

    public string TenantDirectory => AppDataPaths.TenantsDirectory;

    public string TenantPath => Path.Combine(TenantDirectory, TenantFileName);

    public string ManifestPath => Path.Combine(TenantDirectory, ManifestFileName);

    public string StatePath => Path.Combine(TenantDirectory, StateFileName);

    public bool IsManagedTenantPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            // Both sides are turned into full paths and compared ignoring case, so a relative path
            // or other casing of the same file matches; a malformed path makes GetFullPath throw,
            // and the result is false.
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(TenantPath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not compare a path with the managed tenant path.", ex);
            return false;
        }
    }

    /// <summary>
    /// Ensures there is exactly one local data container and returns its path.
    /// </summary>
    public string OpenOrCreateManagedTenant(bool seedDemoData = false)
    {
        // ReadMarkers is a lazy iterator, so ToList runs the three reads once and the queries
        // below don't read the disk and registry again.
        var markers = ReadMarkers().ToList();
        var hasMarker = markers.Any(marker => marker.Exists);
        // The oldest valid manifest wins, so the tenant id and creation time stay the same across
        // runs even if one copy was written later.
        var storedManifest = markers
            .Where(marker => marker.Manifest is not null)
            .Select(marker => marker.Manifest!)
            .OrderBy(marker => marker.CreatedUtc)
            .FirstOrDefault();

        // A marker without its database means the data was lost or moved, and throwing here keeps
        // a new empty database from taking its place; an unreadable marker file also counts as
        // present.
        if (!File.Exists(TenantPath) && hasMarker)
        {
            AppLog.Warning("Managed tenant markers exist but the managed tenant database is missing.");
            throw new InvalidOperationException(AppText.T("ManagedTenantMissingMessage"));
        }

        // A zero-length file counts as new, so the tenant service initialises it just as it would
        // a missing file.
        var isNewDatabase = !File.Exists(TenantPath) || new FileInfo(TenantPath).Length == 0L;
        if (isNewDatabase)
            _tenantService.OpenOrCreateTenant(TenantPath, false, seedDemoData, false);

        // A new manifest is made only when no marker held a valid one, for example on first run;
        // markers are rewritten on every call, which restores any copy that was deleted or
        // unreadable.
        storedManifest ??= ManagedTenantManifest.CreateNew(TenantFileName);
        WriteMarkers(storedManifest with { DatabaseFile = TenantFileName, ManagedTenantCreated = true });
        AppLog.Info($"Managed tenant ready. New={isNewDatabase}, SeedDemoData={seedDemoData}");
        return TenantPath;
    }

    /// <summary>
    /// Replaces any existing managed data with a database manually selected by the customer.
    /// </summary>
    public string AdoptExternalTenant(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException(AppText.T("ErrorSqlitePathRequired"), nameof(sourcePath));

        var fullSourcePath = Path.GetFullPath(sourcePath);
        if (!File.Exists(fullSourcePath))
            throw new FileNotFoundException(AppText.T("TenantFileNotFound"), fullSourcePath);

        Directory.CreateDirectory(TenantDirectory);
        AppLog.Warning($"Adopting an external tenant into managed storage. SourceFile={Path.GetFileName(fullSourcePath)}");
        // If this step throws, WriteMarkers is never reached, so the markers are not rewritten for
        // data that did not arrive.
        BackupService.ReplaceWithSqliteSnapshot(fullSourcePath, TenantPath);

        // A fresh manifest gives the adopted data a new tenant id and creation time, and the
        // earlier ones are dropped.
        var manifest = ManagedTenantManifest.CreateNew(TenantFileName);
        WriteMarkers(manifest);
        return TenantPath;
    }

    /// <summary>
    /// Replaces managed data with a backup.
    /// </summary>
    public string RestoreManagedTenant(string backupPath)
    {
        Directory.CreateDirectory(TenantDirectory);
        AppLog.Warning($"Restoring the managed tenant from backup. BackupFile={Path.GetFileName(backupPath)}");
        // As with adoption, a throw here leaves the existing markers as they were.
        BackupService.RestoreBackupPackage(backupPath, TenantPath);
        var manifest = ManagedTenantManifest.CreateNew(TenantFileName);
        WriteMarkers(manifest);
        return TenantPath;
    }

    private IEnumerable<ManagedTenantMarker> ReadMarkers()
    {
        // The order is the manifest file, the state file, then the registry value; each
        // enumeration reads them all again.
        yield return ReadFileMarker(ManifestPath);
        yield return ReadFileMarker(StatePath);
        yield return ReadRegistryMarker();
    }

    private ManagedTenantMarker ReadFileMarker(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new ManagedTenantMarker(false, null);

            var encoded = File.ReadAllText(path, Encoding.UTF8).Trim();
            return new ManagedTenantMarker(true, DecodeManifest(encoded));
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not read a managed-tenant marker file.", ex);
            // A file that exists but can't be read still counts as a marker, which keeps the
            // missing-database check strict; the registry reader below treats its failures as
            // absent instead.
            return new ManagedTenantMarker(true, null);
        }
    }

    private ManagedTenantMarker ReadRegistryMarker()
    {
        // Off Windows there is no registry marker, so only the two files count.
        if (!OperatingSystem.IsWindows())
            return new ManagedTenantMarker(false, null);

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AppDataPaths.UserRegistryRootKey, false);
            var encoded = key?.GetValue(RegistryValueName) as string;
            // An empty or whitespace value counts as no marker.
            return string.IsNullOrWhiteSpace(encoded)
                ? new ManagedTenantMarker(false, null)
                : new ManagedTenantMarker(true, DecodeManifest(encoded));
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not read the managed-tenant registry marker.", ex);
            return new ManagedTenantMarker(false, null);
        }
    }

    /// <summary>
    /// All three copies get the same encoded string; each write catches and logs its own failure,
    /// so one blocked location doesn't stop the others.
    /// </summary>
    private void WriteMarkers(ManagedTenantManifest manifest)
    {
        var encoded = EncodeManifest(manifest);
        TryWriteFile(ManifestPath, encoded);
        TryWriteFile(StatePath, encoded);
        TryWriteRegistryMarker(encoded);
    }

    private static void TryWriteFile(string path, string encoded)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, encoded, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not write a managed-tenant marker file.", ex);
        }
    }

    private static void TryWriteRegistryMarker(string encoded)
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(AppDataPaths.UserRegistryRootKey);
            key?.SetValue(RegistryValueName, encoded, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not write the managed-tenant registry marker.", ex);
        }
    }

    private static string EncodeManifest(ManagedTenantManifest manifest)
    {
        var json = JsonSerializer.Serialize(manifest);
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // CurrentUser scope ties the blob to this Windows account, so another account
                // can't unprotect it and decoding there yields null.
                var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy(), DataProtectionScope.CurrentUser);
                return ProtectedPrefix + Convert.ToBase64String(protectedBytes);
            }
            catch (Exception ex)
            {
                // On failure the code falls through to the Base64 form, so the marker is still
                // written.
                AppLog.Error("Could not protect the managed-tenant marker with DPAPI.", ex);
            }
        }

        return LegacyPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    private static ManagedTenantManifest? DecodeManifest(string encoded)
    {
        try
        {
            string json;
            // Prefix checks ignore case; a DPAPI value read off Windows yields null, because it
            // can't be unprotected there.
            if (encoded.StartsWith(ProtectedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (!OperatingSystem.IsWindows())
                    return null;

                var protectedBytes = Convert.FromBase64String(encoded[ProtectedPrefix.Length..].Trim());
                var bytes = ProtectedData.Unprotect(protectedBytes, Entropy(), DataProtectionScope.CurrentUser);
                json = Encoding.UTF8.GetString(bytes);
            }
            else if (encoded.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded[LegacyPrefix.Length..].Trim()));
            }
            else
            {
                json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Trim()));
            }

            var manifest = JsonSerializer.Deserialize<ManagedTenantManifest>(json);
            // JSON that deserialises to null or has the flag set to false is rejected like corrupt
            // input, so the marker can exist while carrying no manifest.
            return manifest is { ManagedTenantCreated: true } ? manifest : null;
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not decode a managed-tenant marker.", ex);
            return null;
        }
    }

    /// <summary>
    /// The same bytes go to both Protect and Unprotect; changing them makes every stored DPAPI
    /// marker undecodable.
    /// </summary>
    private static byte[] Entropy()
        => Encoding.UTF8.GetBytes("veltelio:managed-tenant:v1");

    /// <summary>
    /// Exists is true when a marker was found, even when its content couldn't be decoded into
    /// Manifest.
    /// </summary>
    private sealed record ManagedTenantMarker(bool Exists, ManagedTenantManifest? Manifest);

    private sealed record ManagedTenantManifest(
        bool ManagedTenantCreated,
        string TenantId,
        string DatabaseFile,
        DateTime CreatedUtc)
    {
        /// <summary>
        /// The id is a GUID in "N" format (32 hex digits, no hyphens), and the time is the current
        /// UTC time.
        /// </summary>
        public static ManagedTenantManifest CreateNew(string databaseFile)
            => new(true, Guid.NewGuid().ToString("N"), databaseFile, DateTime.UtcNow);
    }
}
