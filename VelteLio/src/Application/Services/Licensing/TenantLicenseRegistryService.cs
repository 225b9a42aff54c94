/*
 * Tracks which tenant databases hold slots under a Standard or Pro license, and enforces the slot
 * limit and, for Standard, the licensed company name when a tenant is opened. A license's registry
 * is kept as an encoded local file, on Windows also as a value under the current user's registry
 * key, and as a table inside each tenant database. Reads merge these copies per tenant id and keep
 * the newest version, and writes go back to the copies, where the database upsert applies the same
 * newest-wins order. Each tenant database carries one GUID identity row, and the identity and each
 * database registry row carry an HMAC-SHA256 tag that is checked on read. ApplyOnTenantOpen
 * registers the opened tenant, RefreshCurrentTenantCompanyName keeps its stored name current, and
 * ReleaseTenant frees a Pro slot.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Application.Services.Licensing;

internal static class TenantLicenseRegistryService
{
    /// <summary>
    /// HasMetadataSchema looks up this name in sqlite_master, so this table alone decides whether a
    /// database counts as having the registry schema.
    /// </summary>
    private const string IdentityTable = "qrf_tenant_identity";
    private const string RegistryTable = "qrf_license_tenant_registry";
    /// <summary>
    /// Subfolder under AppDataPaths.RootDirectory that holds one file per license, named by the
    /// hash built in LocalRegistryFilePath.
    /// </summary>
    private const string LocalDirectoryName = "TenantRegistries";
    /// <summary>
    /// DecodeLocalPayload matches these two prefixes case-insensitively to choose how the rest of
    /// the stored string is unpacked.
    /// </summary>
    private const string ProtectedPrefix = "DPAPI:";
    private const string LegacyPrefix = "B64:";
    /// <summary>
    /// The mirrored registry value name is this prefix followed by the first 24 hex characters of
    /// the license id hash.
    /// </summary>
    private const string RegistryValuePrefix = "TenantRegistry_";

    /// <summary>
    /// Key for every HMAC tag written to or checked in tenant databases, derived once as the
    /// SHA-256 of a fixed UTF-8 string. Changing it makes every existing tag fail verification, so
    /// ReadTenantId and LoadDatabaseEntries would throw on every existing tenant.
    /// </summary>
    private static readonly byte[] IntegrityKey = SHA256.HashData(
        Encoding.UTF8.GetBytes("TENANT_REGISTRY_INTEGRITY_KEY_PLACEHOLDER"));

    /// <summary>
    /// Convenience overload that takes the license from LicenseHelper.HasValidLicense and passes it
    /// to the overload below.
    /// </summary>
    public static string ApplyOnTenantOpen(
        SqliteConnectionFactory factory,
        bool readOnly,
        bool allowStandardCompanyRebind = false)
    {
        var license = LicenseHelper.HasValidLicense();
        return ApplyOnTenantOpen(factory, readOnly, license, allowStandardCompanyRebind);
    }

    /// <summary>
    /// Returns the tenant id of the opened database after registering it under the license, or null
    /// for a read-only open of a database without schema and without a licensed edition. It throws
    /// when the slot limit is exceeded or when a Standard license meets a new tenant with a
    /// different company name.
    /// </summary>
    internal static string? ApplyOnTenantOpen(
        SqliteConnectionFactory factory,
        bool readOnly,
        LicenseModel? license,
        bool allowStandardCompanyRebind = false)
    {
        TenantLicenseDescriptor? descriptor = BuildDescriptor(license);
        // A read-only database without the schema can't receive an identity. Unlicensed callers
        // get null, but a licensed caller has to reopen writable, because the tenant must be
        // registered.
        if (readOnly && !HasMetadataSchema(factory))
        {
            return descriptor is null
                ? null
                : throw new InvalidOperationException(AppText.T("ErrorTenantRegistryNeedsWritableOpen"));
        }

        // The schema is created before anything is read, so ReadTenantId and LoadDatabaseEntries
        // below see the tables on a writable open.
        if (!readOnly)
            EnsureMetadataSchema(factory);

        // Unlicensed opens skip both stores, leaving an empty set. ResolveLegacyTenantId then
        // falls through to a fresh GUID.
        Dictionary<string, TenantRegistryEntry> localEntries = descriptor is null
            ? new Dictionary<string, TenantRegistryEntry>(StringComparer.OrdinalIgnoreCase)
            : LoadLocalEntries(descriptor.LicenseId);
        Dictionary<string, TenantRegistryEntry> databaseEntries = descriptor is not null && HasMetadataSchema(factory)
            ? LoadDatabaseEntries(factory, descriptor.LicenseId)
            : new Dictionary<string, TenantRegistryEntry>(StringComparer.OrdinalIgnoreCase);
        // The local copies come first in the merge, so on an exact version tie the local entry is
        // kept.
        Dictionary<string, TenantRegistryEntry> entries = Merge(localEntries, databaseEntries);

        string? tenantId = ReadTenantId(factory);
        string companyName = ReadCompanyName(factory);
        bool tenantIdCreated = false;
        // A blank id also covers a database whose schema was only just created. The new id is held
        // in memory and written later, only after the limit and company checks pass, so a rejected
        // open leaves the database without an identity.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            if (readOnly)
                throw new InvalidOperationException(AppText.T("ErrorTenantRegistryNeedsWritableOpen"));

            tenantId = ResolveLegacyTenantId(descriptor, entries, companyName);
            tenantIdCreated = true;
        }

        // Without a Standard or Pro license nothing is registered; only a newly created identity
        // is persisted.
        if (descriptor is null)
        {
            if (tenantIdCreated)
                WriteTenantId(factory, tenantId);
            return tenantId;
        }

        // The merged state is saved locally before the checks below, so entries learned from this
        // database reach the local copies even if the open is then rejected.
        SaveLocalEntries(descriptor.LicenseId, entries);

        TenantRegistryEntry? current = entries.GetValueOrDefault(tenantId);
        // A Released entry counts as new here, so reopening a released tenant needs a free slot
        // again.
        bool isNewTenant = current is null || current.Status != TenantRegistrationStatus.Registered;
        // Standard registrations always carry the licensed company name, falling back to the
        // database's own name if that is null. Pro registrations take the database's company name.
        string? expectedCompanyName = descriptor.IsStandard
            ? descriptor.LicensedCompanyName ?? companyName
            : companyName;

        // Zero means no limit. A Pro license with an empty MaxTenants parses to zero.
        if (descriptor.MaxTenants > 0)
        {
            int activeTenantCount = entries.Values.Count(entry => entry.Status == TenantRegistrationStatus.Registered);
            // Example with MaxTenants 3 and three registered entries: reopening one of them passes
            // (3 > 3 is false and it isn't new), while a fourth tenant fails (3 >= 3). With four
            // registered entries even a known tenant fails.
            if (activeTenantCount > descriptor.MaxTenants
                || (isNewTenant && activeTenantCount >= descriptor.MaxTenants))
            {
                throw new TenantLimitExceededException(
                    descriptor.MaxTenants,
                    activeTenantCount);
            }
        }

        // Only a tenant never seen under this license is checked, and a blank database company
        // name or an allowed rebind skips the check. An already registered tenant whose name
        // drifted is renamed below instead of being rejected.
        if (current is null
            && descriptor.IsStandard
            && !allowStandardCompanyRebind
            && !string.IsNullOrWhiteSpace(companyName)
            && !string.Equals(companyName.Trim(), descriptor.LicensedCompanyName, StringComparison.Ordinal))
        {
            throw new StandardTenantCompanyMismatchException(
                companyName.Trim(),
                descriptor.LicensedCompanyName!);
        }

        if (tenantIdCreated)
            WriteTenantId(factory, tenantId);

        // A fresh entry is written only when the tenant is unknown, not registered, or stored
        // under another name. This keeps the revision unchanged on plain reopens.
        if (current is null
            || current.Status != TenantRegistrationStatus.Registered
            || !string.Equals(current.CompanyName, expectedCompanyName, StringComparison.Ordinal))
        {
            entries[tenantId] = NewerEntry(
                current,
                tenantId,
                expectedCompanyName!,
                TenantRegistrationStatus.Registered);
        }

        SaveLocalEntries(descriptor.LicenseId, entries);
        // Read-only opens that pass the checks still update the local copies, but the tenant
        // database is written only when writable.
        if (!readOnly) SaveDatabaseEntries(factory, descriptor.LicenseId, entries.Values);
        return tenantId;
    }

    /// <summary>
    /// Brings the stored company name of the current tenant in line with the license or the
    /// database after the name may have changed. It does nothing without an open tenant, a Standard
    /// or Pro license, or a Registered entry for the id.
    /// </summary>
    public static void RefreshCurrentTenantCompanyName(
        SqliteConnectionFactory factory,
        string tenantId)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || !factory.HasOpenTenant)
            return;

        TenantLicenseDescriptor? descriptor = BuildDescriptor(LicenseHelper.HasValidLicense());
        if (descriptor is null)
            return;

        Dictionary<string, TenantRegistryEntry> localEntries =
            LoadLocalEntries(descriptor.LicenseId);
        Dictionary<string, TenantRegistryEntry> databaseEntries =
            HasMetadataSchema(factory)
                ? LoadDatabaseEntries(factory, descriptor.LicenseId)
                : new Dictionary<string, TenantRegistryEntry>(
                    StringComparer.OrdinalIgnoreCase);
        Dictionary<string, TenantRegistryEntry> entries = Merge(
            localEntries,
            databaseEntries);

        // Released or unknown tenants are left alone, so a rename never takes a slot back.
        if (!entries.TryGetValue(tenantId, out TenantRegistryEntry? current)
            || current.Status != TenantRegistrationStatus.Registered)
        {
            return;
        }

        string companyName = descriptor.IsStandard
            ? descriptor.LicensedCompanyName ?? ReadCompanyName(factory)
            : ReadCompanyName(factory);

        if (!string.Equals(current.CompanyName, companyName, StringComparison.Ordinal))
        {
            entries[tenantId] = NewerEntry(
                current,
                tenantId,
                companyName,
                TenantRegistrationStatus.Registered);
        }

        // The local copies are rewritten even when no name changed, which also stores whatever the
        // merge took from the database.
        SaveLocalEntries(descriptor.LicenseId, entries);

        if (!factory.IsReadOnly && HasMetadataSchema(factory))
            SaveDatabaseEntries(factory, descriptor.LicenseId, entries.Values);
    }

    /// <summary>
    /// Reports the limit and the Registered tenants of the license, read from the local copies
    /// only, without opening any database. Returns null for unlicensed or non-Standard/Pro
    /// licenses.
    /// </summary>
    public static TenantLicenseUsage? GetUsage(LicenseModel? license)
    {
        TenantLicenseDescriptor? descriptor = BuildDescriptor(license);
        if (descriptor is null)
            return null;

        // Sort order: entries with a blank company name go last, then by name in the current
        // culture ignoring case, then by tenant id to keep the order stable for equal names.
        var active = LoadLocalEntries(descriptor.LicenseId).Values
            .Where(entry => entry.Status == TenantRegistrationStatus.Registered)
            .OrderBy(entry => string.IsNullOrWhiteSpace(entry.CompanyName) ? 1 : 0)
            .ThenBy(entry => entry.CompanyName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.TenantId, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new TenantLicenseUsage(descriptor.MaxTenants, active);
    }

    /// <summary>
    /// Frees a Pro slot by marking the tenant Released with a newer revision. It throws for other
    /// editions and for the tenant that is currently open, and does nothing if the tenant isn't
    /// registered.
    /// </summary>
    public static void ReleaseTenant(
        LicenseModel? license,
        string tenantId,
        string? currentTenantId,
        string? tenantPath = null)
    {
        TenantLicenseDescriptor descriptor = BuildDescriptor(license)
            ?? throw new InvalidOperationException(AppText.T("ErrorTenantReleaseNotAvailable"));
        if (!descriptor.IsPro)
            throw new InvalidOperationException(AppText.T("ErrorTenantReleaseNotAvailable"));
        if (!string.IsNullOrWhiteSpace(currentTenantId)
            && string.Equals(currentTenantId, tenantId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(AppText.T("ErrorTenantReleaseCurrentTenant"));
        }

        Dictionary<string, TenantRegistryEntry> entries = LoadLocalEntries(descriptor.LicenseId);
        if (!entries.TryGetValue(tenantId, out TenantRegistryEntry? current)
            || current.Status != TenantRegistrationStatus.Registered)
        {
            return;
        }

        entries[tenantId] = NewerEntry(
            current,
            tenantId,
            current.CompanyName,
            TenantRegistrationStatus.Released);
        // The local copies are the main record of the release. The write to the tenant file is
        // optional and may be skipped, and in that case the newer local entry still wins the next
        // time that database is merged.
        SaveLocalEntries(descriptor.LicenseId, entries);
        TryPropagateReleasedTenantToKnownDatabase(
            descriptor.LicenseId,
            tenantId,
            tenantPath,
            entries);
        AppLog.Warning(
            $"Tenant license slot released. TenantId={tenantId}, License={descriptor.LicenseId}");
    }

    /// <summary>
    /// Writes the released state into the tenant's own database file if a path is given, the file
    /// exists, it has the schema, and its identity matches the released id. Any failure, including
    /// an invalid identity tag, is logged rather than thrown, because the local release has already
    /// been saved.
    /// </summary>
    private static void TryPropagateReleasedTenantToKnownDatabase(
        string licenseId,
        string tenantId,
        string? tenantPath,
        IReadOnlyDictionary<string, TenantRegistryEntry> entries)
    {
        if (string.IsNullOrWhiteSpace(tenantPath)
            || !System.IO.File.Exists(tenantPath))
        {
            return;
        }

        try
        {
            // A separate, unpooled factory opens the file so that the caller's currently open
            // tenant isn't affected.
            var factory = new SqliteConnectionFactory(poolingEnabled: false);
            factory.UseDatabase(
                System.IO.Path.GetFullPath(tenantPath),
                readOnly: false);

            if (!HasMetadataSchema(factory))
                return;

            string? activeTenantId = ReadTenantId(factory);
            // A path pointing at a database with another identity is left untouched, so the
            // entries are never written into the wrong tenant.
            if (!string.Equals(activeTenantId, tenantId, StringComparison.OrdinalIgnoreCase))
                return;

            SaveDatabaseEntries(factory, licenseId, entries.Values);
            factory.Clear();
        }
        catch (Exception ex)
        {
            AppLog.Error(
                "Could not write the released tenant state to its known tenant file.",
                ex);
        }
    }

    /// <summary>
    /// Returns zero both for unlicensed use and for unlimited Pro licenses, and throws where
    /// BuildDescriptor throws.
    /// </summary>
    internal static int EffectiveMaxTenants(LicenseModel? license) =>
        BuildDescriptor(license)?.MaxTenants ?? 0;

    internal static string? EffectiveRegistryLicenseId(LicenseModel? license) =>
        BuildDescriptor(license)?.LicenseId;

    /// <summary>
    /// Turns a license into the rules used here. Non-Standard/Pro licenses give null, Standard gets
    /// exactly one slot bound to the enforced company name, and Pro gets the parsed MaxTenants. If
    /// both edition flags are set, the Standard branch wins.
    /// </summary>
    private static TenantLicenseDescriptor? BuildDescriptor(LicenseModel? license)
    {
        if (license is null || (!license.IsStandardEdition && !license.IsProEdition))
            return null;

        string? licenseId = ResolveStableLicenseId(license);
        if (string.IsNullOrWhiteSpace(licenseId))
            throw new InvalidOperationException(AppText.T("ErrorTenantRegistryLicenseIdMissing"));

        if (license.IsStandardEdition)
        {
            string licensedCompanyName = LicenseCompanyNamePolicy.GetEnforcedCompanyName(license);
            return new TenantLicenseDescriptor(
                licenseId,
                MaxTenants: 1,
                IsStandard: true,
                IsPro: false,
                licensedCompanyName);
        }

        // Examples: "5" gives 5, an empty or missing value gives 0 (no limit), and "-1" or "five"
        // throw instead of being treated as unlimited.
        int maxTenants = 0;
        string? value = license.MaxTenants;
        if (!string.IsNullOrWhiteSpace(value)
            && (!int.TryParse(
                    value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out maxTenants)
                || maxTenants < 0))
        {
            throw new InvalidOperationException(AppText.T("ErrorTenantLimitValueInvalid"));
        }

        return new TenantLicenseDescriptor(
            licenseId,
            maxTenants,
            IsStandard: false,
            IsPro: true,
            LicensedCompanyName: null);
    }

    /// <summary>
    /// Die Lizenz-ID ist das Slot-Zaehlungsmerkmal. Produkt- und Kundendaten
    /// dienen nur als Legacy-Fallback, wenn eine Lizenz noch keine stabile
    /// Lizenz-ID, Lizenznummer oder Bestellnummer besitzt.
    /// </summary>
    private static string? ResolveStableLicenseId(LicenseModel license)
    {
        // The prefixes keep the sources apart, so a LicenseId "42" and a LicenseNr "42" give the
        // different keys "id:42" and "nr:42".
        if (!string.IsNullOrWhiteSpace(license.LicenseId))
            return "id:" + license.LicenseId.Trim();

        if (!string.IsNullOrWhiteSpace(license.LicenseNr))
            return "nr:" + license.LicenseNr.Trim();

        if (!string.IsNullOrWhiteSpace(license.Order))
            return "order:" + license.Order.Trim();

        // The fallback trims the product and lowercases email and name, so differences in case or
        // surrounding space in those fields still give the same hash.
        string raw = string.Join("|",
            license.Product?.Trim() ?? string.Empty,
            license.Email?.Trim().ToLowerInvariant() ?? string.Empty,
            license.Name?.Trim().ToLowerInvariant() ?? string.Empty);
        return "legacy:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Chooses the id for a database that has none yet, trying to reuse an existing registry entry
    /// so that an older tenant keeps its slot. A Standard license reuses the entry with the highest
    /// revision in any status. A Pro license reuses an entry only when exactly one tenant id
    /// matches the company name. Everything else gets a new GUID.
    /// </summary>
    private static string ResolveLegacyTenantId(
        TenantLicenseDescriptor? descriptor,
        IReadOnlyDictionary<string, TenantRegistryEntry> entries,
        string companyName)
    {
        if (descriptor?.IsStandard == true)
        {
            TenantRegistryEntry? existing = entries.Values
                .OrderByDescending(entry => entry.Revision)
                .FirstOrDefault();
            if (existing is not null)
                return existing.TenantId;
        }

        if (descriptor?.IsPro == true && !string.IsNullOrWhiteSpace(companyName))
        {
            // Nur ein eindeutiger Altname darf migriert werden. Bei mehreren Treffern
            // entstehen getrennte IDs, damit nachtraegliche Firmennamensaenderungen
            // keine fremden Slots zusammenziehen.
            var matches = entries.Values
                .Where(entry => string.Equals(entry.CompanyName.Trim(), companyName.Trim(), StringComparison.CurrentCultureIgnoreCase))
                .Select(entry => entry.TenantId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (matches.Count == 1)
                return matches[0];
        }

        // Format "D" gives the hyphenated GUID form, which ReadTenantId and DecodeLocalPayload
        // accept through Guid.TryParse.
        return Guid.NewGuid().ToString("D");
    }

    /// <summary>
    /// Builds the next version of an entry, with a fresh operation id and a revision that is always
    /// above the previous one. Example: previous revision 1000 and clock ticks 900 after a clock
    /// step back give 1001; otherwise the current UTC tick count is used.
    /// </summary>
    private static TenantRegistryEntry NewerEntry(
        TenantRegistryEntry? previous,
        string tenantId,
        string companyName,
        TenantRegistrationStatus status)
    {
        DateTime now = DateTime.UtcNow;
        long revision = Math.Max(now.Ticks, (previous?.Revision ?? 0) + 1);
        return new TenantRegistryEntry(
            tenantId,
            companyName?.Trim() ?? string.Empty,
            status,
            revision,
            now,
            Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Combines two entry sets per tenant id, ignoring case. An entry from the second set replaces
    /// one from the first only when CompareVersion ranks it strictly newer, so exact ties keep the
    /// first.
    /// </summary>
    private static Dictionary<string, TenantRegistryEntry> Merge(
        IReadOnlyDictionary<string, TenantRegistryEntry> first,
        IReadOnlyDictionary<string, TenantRegistryEntry> second)
    {
        var merged = new Dictionary<string, TenantRegistryEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (TenantRegistryEntry entry in first.Values.Concat(second.Values))
        {
            if (!merged.TryGetValue(entry.TenantId, out TenantRegistryEntry? existing)
                || CompareVersion(entry, existing) > 0)
            {
                merged[entry.TenantId] = entry;
            }
        }

        return merged;
    }

    /// <summary>
    /// Orders entries by revision, then UpdatedUtc, then operation id compared ordinally. The same
    /// three-step order appears in the upsert condition of SaveDatabaseEntries, so the in-memory
    /// and database merges pick the same winner.
    /// </summary>
    private static int CompareVersion(TenantRegistryEntry left, TenantRegistryEntry right)
    {
        int revisionComparison = left.Revision.CompareTo(right.Revision);
        if (revisionComparison != 0)
            return revisionComparison;

        int timeComparison = left.UpdatedUtc.CompareTo(right.UpdatedUtc);
        if (timeComparison != 0)
            return timeComparison;

        return string.Compare(left.OperationId, right.OperationId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Creates both tables and the single identity row if missing, in one transaction, and can be
    /// run on every writable open. The CHECK(id=1) constraint and INSERT OR IGNORE keep exactly one
    /// identity row, which ReadTenantId and WriteTenantId address by id 1.
    /// </summary>
    private static void EnsureMetadataSchema(SqliteConnectionFactory factory)
    {
        factory.EnsureWritable();
        using var connection = factory.CreateConnection();
        connection.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        Execute(
            connection,
            transaction,
            """
            CREATE TABLE IF NOT EXISTS qrf_tenant_identity(
                id INTEGER PRIMARY KEY CHECK(id=1),
                tenant_id TEXT NULL,
                integrity_tag TEXT NULL
            );
            INSERT OR IGNORE INTO qrf_tenant_identity(id, tenant_id, integrity_tag) VALUES(1, NULL, NULL);
            CREATE TABLE IF NOT EXISTS qrf_license_tenant_registry(
                license_id TEXT NOT NULL,
                tenant_id TEXT NOT NULL,
                company_name TEXT NOT NULL DEFAULT '',
                status INTEGER NOT NULL DEFAULT 0,
                revision INTEGER NOT NULL,
                updated_utc TEXT NOT NULL,
                operation_id TEXT NOT NULL,
                integrity_tag TEXT NOT NULL,
                PRIMARY KEY(license_id, tenant_id)
            );
            """);
        transaction.Commit();
    }

    /// <summary>
    /// Returns false when no tenant is open or when the lookup fails; the failure is logged instead
    /// of thrown, so callers treat it like a database without schema.
    /// </summary>
    private static bool HasMetadataSchema(SqliteConnectionFactory factory)
    {
        if (!factory.HasOpenTenant)
            return false;

        try
        {
            using var connection = factory.CreateConnection();
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name;";
            command.Parameters.AddWithValue("$name", IdentityTable);
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not inspect tenant license metadata schema.", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns null when the row, the column or the trimmed value is empty. It throws when the
    /// stored id isn't a GUID or its tag doesn't verify, which makes the open fail instead of
    /// silently issuing a new identity.
    /// </summary>
    private static string? ReadTenantId(SqliteConnectionFactory factory)
    {
        if (!HasMetadataSchema(factory))
            return null;

        using var connection = factory.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT tenant_id, integrity_tag FROM qrf_tenant_identity WHERE id=1;";
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(0))
            return null;

        string? tenantId = reader.GetString(0).Trim();
        string storedTag = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
        if (string.IsNullOrWhiteSpace(tenantId))
            return null;

        if (!Guid.TryParse(tenantId, out _))
            throw new InvalidOperationException(AppText.T("ErrorTenantIdentityInvalid"));

        // The tag is computed from the trimmed, lowercased id, so a stored id that differs only in
        // case still verifies.
        if (!FixedTimeEquals(storedTag, IdentityTag(tenantId)))
            throw new InvalidOperationException(AppText.T("ErrorTenantIdentityInvalid"));

        return tenantId;
    }

    /// <summary>
    /// The identity row comes from EnsureMetadataSchema. Callers reach this only after the schema
    /// exists on a writable database.
    /// </summary>
    private static void WriteTenantId(SqliteConnectionFactory factory, string tenantId)
    {
        factory.EnsureWritable();
        using var connection = factory.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE qrf_tenant_identity SET tenant_id=$tenant_id, integrity_tag=$tag WHERE id=1;";
        command.Parameters.AddWithValue("$tenant_id", tenantId);
        command.Parameters.AddWithValue("$tag", IdentityTag(tenantId));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the company name from the company profile row 1. A missing row or a NULL value gives
    /// an empty string.
    /// </summary>
    private static string ReadCompanyName(SqliteConnectionFactory factory)
    {
        using var connection = factory.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT company_name FROM company_profile WHERE id=1;";
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Loads the database rows for one license. A row with a non-GUID tenant id, an undefined
    /// status, an unparsable timestamp or a tag that doesn't match makes the whole load throw.
    /// </summary>
    private static Dictionary<string, TenantRegistryEntry> LoadDatabaseEntries(
        SqliteConnectionFactory factory,
        string licenseId)
    {
        var entries = new Dictionary<string, TenantRegistryEntry>(StringComparer.OrdinalIgnoreCase);
        if (!HasMetadataSchema(factory))
            return entries;

        using var connection = factory.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT tenant_id, company_name, status, revision, updated_utc, operation_id, integrity_tag
            FROM qrf_license_tenant_registry
            WHERE license_id=$license_id;
            """;
        command.Parameters.AddWithValue("$license_id", licenseId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string tenantId = reader.GetString(0);
            string companyName = reader.GetString(1);
            int statusValue = reader.GetInt32(2);
            long revision = reader.GetInt64(3);
            string updatedUtcText = reader.GetString(4);
            string operationId = reader.GetString(5);
            string storedTag = reader.GetString(6);

            if (!Guid.TryParse(tenantId, out _)
                || !Enum.IsDefined(typeof(TenantRegistrationStatus), statusValue)
                || !DateTime.TryParse(
                    updatedUtcText,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime updatedUtc))
            {
                throw new InvalidOperationException(AppText.T("ErrorTenantRegistryIntegrityInvalid"));
            }

            // The timestamp is converted to UTC before the tag check, because EntryTag formats
            // UpdatedUtc as UTC and SaveDatabaseEntries stored it that way.
            var entry = new TenantRegistryEntry(
                tenantId,
                companyName,
                (TenantRegistrationStatus)statusValue,
                revision,
                updatedUtc.ToUniversalTime(),
                operationId);
            if (!FixedTimeEquals(storedTag, EntryTag(licenseId, entry)))
                throw new InvalidOperationException(AppText.T("ErrorTenantRegistryIntegrityInvalid"));

            entries[tenantId] = entry;
        }

        return entries;
    }

    /// <summary>
    /// Upserts every entry in one transaction, so either all rows are written or none. Existing
    /// rows are replaced only by a strictly newer version.
    /// </summary>
    private static void SaveDatabaseEntries(
        SqliteConnectionFactory factory,
        string licenseId,
        IEnumerable<TenantRegistryEntry> entries)
    {
        factory.EnsureWritable();
        using var connection = factory.CreateConnection();
        connection.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();

        foreach (TenantRegistryEntry entry in entries)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // updated_utc is compared as text. The round-trip "O" format of a UTC time is
            // fixed-width, so text order matches time order. operation_id uses SQLite's default
            // byte-wise comparison, which for hex strings agrees with the ordinal order in
            // CompareVersion.
            command.CommandText = """
                INSERT INTO qrf_license_tenant_registry(license_id, tenant_id, company_name, status, revision, updated_utc, operation_id, integrity_tag)
                VALUES($license_id,$tenant_id,$company_name,$status,$revision,$updated_utc,$operation_id,$integrity_tag)
                ON CONFLICT(license_id, tenant_id) DO UPDATE SET
                    company_name=excluded.company_name,
                    status=excluded.status,
                    revision=excluded.revision,
                    updated_utc=excluded.updated_utc,
                    operation_id=excluded.operation_id,
                    integrity_tag=excluded.integrity_tag
                WHERE excluded.revision > qrf_license_tenant_registry.revision
                   OR (excluded.revision = qrf_license_tenant_registry.revision AND excluded.updated_utc > qrf_license_tenant_registry.updated_utc)
                   OR (excluded.revision = qrf_license_tenant_registry.revision AND excluded.updated_utc = qrf_license_tenant_registry.updated_utc AND excluded.operation_id > qrf_license_tenant_registry.operation_id);
                """;
            command.Parameters.AddWithValue("$license_id", licenseId);
            command.Parameters.AddWithValue("$tenant_id", entry.TenantId);
            command.Parameters.AddWithValue("$company_name", entry.CompanyName);
            command.Parameters.AddWithValue("$status", (int)entry.Status);
            command.Parameters.AddWithValue("$revision", entry.Revision);
            command.Parameters.AddWithValue(
                "$updated_utc",
                entry.UpdatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$operation_id", entry.OperationId);
            command.Parameters.AddWithValue("$integrity_tag", EntryTag(licenseId, entry));
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Reads the file copy and the registry copy, merges them, and, when anything was found, writes
    /// the result back to both, so a missing or outdated copy catches up on every load.
    /// </summary>
    private static Dictionary<string, TenantRegistryEntry> LoadLocalEntries(string licenseId)
    {
        Dictionary<string, TenantRegistryEntry> fileEntries =
            DecodeLocalPayload(TryReadLocalFile(licenseId), licenseId);
        Dictionary<string, TenantRegistryEntry> registryEntries =
            DecodeLocalPayload(TryReadLocalRegistry(licenseId), licenseId);

        Dictionary<string, TenantRegistryEntry> merged = Merge(fileEntries, registryEntries);
        if (merged.Count > 0)
            SaveLocalEntries(licenseId, merged);
        return merged;
    }

    private static void SaveLocalEntries(
        string licenseId,
        IReadOnlyDictionary<string, TenantRegistryEntry> entries)
    {
        // The whole entry set is encoded once and the same string goes to both copies. Each write
        // logs its own failure, so one failing target doesn't stop the other.
        string encoded = EncodeLocalPayload(new LocalRegistryPayload(licenseId, entries.Values.ToList()));
        TryWriteLocalFile(licenseId, encoded);
        TryWriteLocalRegistry(licenseId, encoded);
    }

    /// <summary>
    /// Unpacks one stored string into entries for the expected license. An unknown prefix, a DPAPI
    /// payload on a non-Windows system, a payload for another license id, or a decoding error gives
    /// an empty set instead of an exception. Entries whose tenant id isn't a GUID are dropped.
    /// </summary>
    private static Dictionary<string, TenantRegistryEntry> DecodeLocalPayload(
        string? encoded,
        string expectedLicenseId)
    {
        var result = new Dictionary<string, TenantRegistryEntry>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(encoded))
            return result;

        try
        {
            string payloadJson;
            if (encoded.StartsWith(ProtectedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (!OperatingSystem.IsWindows())
                    return result;

                byte[] protectedPayload = Convert.FromBase64String(encoded[ProtectedPrefix.Length..].Trim());
                // Unprotect uses the same entropy and current-user scope as EncodeLocalPayload, so
                // only data written by this user account with that entropy decodes.
                byte[] raw = ProtectedData.Unprotect(
                    protectedPayload,
                    LocalEntropy(),
                    DataProtectionScope.CurrentUser);
                payloadJson = Encoding.UTF8.GetString(raw);
            }
            else if (encoded.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                payloadJson = Encoding.UTF8.GetString(
                    Convert.FromBase64String(encoded[LegacyPrefix.Length..].Trim()));
            }
            else
            {
                return result;
            }

            LocalRegistryPayload? payload = JsonSerializer.Deserialize<LocalRegistryPayload>(payloadJson);
            // The license id is stored inside the payload and compared ordinally, so a file or
            // value holding another license's data contributes nothing.
            if (payload is null || !string.Equals(payload.LicenseId, expectedLicenseId, StringComparison.Ordinal))
                return result;

            foreach (TenantRegistryEntry entry in payload.Entries ?? [])
            {
                if (!string.IsNullOrWhiteSpace(entry.TenantId) && Guid.TryParse(entry.TenantId, out _))
                    result[entry.TenantId] = entry;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not decode the local tenant license registry.", ex);
        }

        return result;
    }

    /// <summary>
    /// On Windows the JSON is protected with DPAPI for the current user and marked with the
    /// protected prefix. If that fails or the system isn't Windows, it is stored as plain Base64
    /// under the legacy prefix.
    /// </summary>
    private static string EncodeLocalPayload(LocalRegistryPayload payload)
    {
        string json = JsonSerializer.Serialize(payload);
        if (OperatingSystem.IsWindows())
        {
            try
            {
                byte[] protectedPayload = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    LocalEntropy(),
                    DataProtectionScope.CurrentUser);
                return ProtectedPrefix + Convert.ToBase64String(protectedPayload);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not protect the local tenant license registry with DPAPI.", ex);
            }
        }

        return LegacyPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// A missing file gives null, and read errors are logged and also give null, so a broken file
    /// looks like an empty registry.
    /// </summary>
    private static string? TryReadLocalFile(string licenseId)
    {
        try
        {
            string path = LocalRegistryFilePath(licenseId);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : null;
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not read the local tenant license registry file.", ex);
            return null;
        }
    }

    private static void TryWriteLocalFile(string licenseId, string encoded)
    {
        try
        {
            string path = LocalRegistryFilePath(licenseId);
            // The directory is created on every write so that the first save for a license works
            // on a fresh profile.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, encoded, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not write the local tenant license registry file.", ex);
        }
    }

    /// <summary>
    /// The registry copy exists only on Windows. Elsewhere the local file is the single local copy.
    /// </summary>
    private static string? TryReadLocalRegistry(string licenseId)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using RegistryKey? root = Registry.CurrentUser.OpenSubKey(AppDataPaths.UserRegistryRootKey, false);
            return root?.GetValue(RegistryValueName(licenseId)) as string;
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not read the mirrored tenant license registry.", ex);
            return null;
        }
    }

    private static void TryWriteLocalRegistry(string licenseId, string encoded)
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            using RegistryKey? root = Registry.CurrentUser.CreateSubKey(AppDataPaths.UserRegistryRootKey);
            root?.SetValue(RegistryValueName(licenseId), encoded, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not write the mirrored tenant license registry.", ex);
        }
    }

    /// <summary>
    /// The file name is the 64-character hex SHA-256 of the license id, so licenses map to distinct
    /// files without putting the raw id into the path.
    /// </summary>
    private static string LocalRegistryFilePath(string licenseId)
    {
        string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseId)));
        return Path.Combine(AppDataPaths.RootDirectory, LocalDirectoryName, name + ".dat");
    }

    /// <summary>
    /// The value name keeps only 24 of the 64 hex characters to stay short.
    /// </summary>
    private static string RegistryValueName(string licenseId)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseId)));
        return RegistryValuePrefix + hash[..24];
    }

    private static byte[] LocalEntropy() =>
        Encoding.UTF8.GetBytes("veltelio:tenant-registry:local:v1");

    /// <summary>
    /// The "tenant|" prefix keeps identity tag inputs separate from the entry tag inputs built in
    /// EntryTag.
    /// </summary>
    private static string IdentityTag(string tenantId) =>
        Hmac("tenant|" + tenantId.Trim().ToLowerInvariant());

    /// <summary>
    /// The tag covers the license id and every field of the entry, so copying a row to another
    /// license or changing any field makes LoadDatabaseEntries reject it. The company name is used
    /// as stored, without trimming or case folding.
    /// </summary>
    private static string EntryTag(string licenseId, TenantRegistryEntry entry)
    {
        string payload = string.Join(
            "|",
            licenseId,
            entry.TenantId.Trim().ToLowerInvariant(),
            entry.CompanyName,
            ((int)entry.Status).ToString(CultureInfo.InvariantCulture),
            entry.Revision.ToString(CultureInfo.InvariantCulture),
            entry.UpdatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            entry.OperationId);
        return Hmac(payload);
    }

    /// <summary>
    /// Returns uppercase hex of HMAC-SHA256 under IntegrityKey.
    /// </summary>
    private static string Hmac(string payload)
    {
        using var hmac = new HMACSHA256(IntegrityKey);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Decodes both hex strings and compares the bytes in fixed time, so the hex case doesn't
    /// matter. An empty or malformed tag or a length difference gives false.
    /// </summary>
    private static bool FixedTimeEquals(string leftHex, string rightHex)
    {
        try
        {
            byte[] left = Convert.FromHexString(leftHex);
            byte[] right = Convert.FromHexString(rightHex);
            return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not compare tenant registry integrity tags; treating the registry entry as invalid.", ex);
            return false;
        }
    }

    /// <summary>
    /// Runs SQL without parameters on the given connection and transaction. EnsureMetadataSchema
    /// uses it to send several statements in one call.
    /// </summary>
    private static void Execute(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rules derived from a license by BuildDescriptor. MaxTenants 0 means unlimited, and
    /// LicensedCompanyName is set only for Standard.
    /// </summary>
    private sealed record TenantLicenseDescriptor(
        string LicenseId,
        int MaxTenants,
        bool IsStandard,
        bool IsPro,
        string? LicensedCompanyName);

    /// <summary>
    /// JSON shape of the local copies. The embedded LicenseId lets DecodeLocalPayload reject data
    /// that belongs to another license.
    /// </summary>
    private sealed record LocalRegistryPayload(string LicenseId, List<TenantRegistryEntry> Entries);
}
