using VelteLio.Application.Services.Licensing;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services;

/// <summary>
/// Manages the currently open tenant database and creates new tenant files.
/// </summary>
/// <remarks>
/// <para>
/// A tenant is a standalone <c>.qrfdb</c> SQLite file representing one customer organization.
/// Each tenant owns its own company profile, invoices and settings, which keeps billing data
/// separated per customer and makes tenants easy to back up, move or delete independently.
/// </para>
/// <para>
/// Opening a tenant points <see cref="SqliteConnectionFactory"/> at the file and then runs the
/// migrations when the database is opened writable. Read-only opens inspect and reject outdated
/// legacy schemas instead of silently upgrading them. The company name is synchronized from the
/// signed Standard license.
/// </para>
/// </remarks>
public sealed class TenantService
{
    private readonly SqliteConnectionFactory _factory;
    private readonly MigrationService _migrationService;
    private readonly Func<string> _enforcedCompanyNameProvider;
    private readonly bool _tenantLicenseRegistryEnabled;

    /// <summary>
    /// Creates the service for Standard tenant databases and validates the signed
    /// licensed company identity on every database open.
    /// </summary>
    public TenantService(SqliteConnectionFactory factory, MigrationService migrationService)
        : this(
            factory,
            migrationService,
            LicenseCompanyNamePolicy.GetCurrentEnforcedCompanyName,
            tenantLicenseRegistryEnabled: true)
    {
    }

    /// <summary>
    /// Initializes an isolated tenant database (for example Standard version tests) without
    /// exercising the separate Premium tenant-license registry.
    /// </summary>
    internal TenantService(
        SqliteConnectionFactory factory,
        MigrationService migrationService,
        Func<string> enforcedCompanyNameProvider)
        : this(factory, migrationService, enforcedCompanyNameProvider, tenantLicenseRegistryEnabled: false)
    {
    }

    private TenantService(
        SqliteConnectionFactory factory,
        MigrationService migrationService,
        Func<string> enforcedCompanyNameProvider,
        bool tenantLicenseRegistryEnabled)
    {
        _factory = factory;
        _migrationService = migrationService;
        _enforcedCompanyNameProvider = enforcedCompanyNameProvider ?? throw new ArgumentNullException(nameof(enforcedCompanyNameProvider));
        _tenantLicenseRegistryEnabled = tenantLicenseRegistryEnabled;
    }

    /// <summary>
    /// File system path of the tenant database that is currently open, or an empty string when none is open.
    /// </summary>
    public string CurrentTenantPath => _factory.CurrentDatabasePath;

    /// <summary>
    /// Whether the currently open tenant database was opened for reading only.
    /// </summary>
    public bool IsReadOnly => _factory.IsReadOnly;

    /// <summary>
    /// Logical tenant id of the currently open tenant, or <c>null</c> when none is open or
    /// no tenant license is configured (development / test fallback).
    /// </summary>
    public string? CurrentTenantId { get; private set; }

    /// <summary>
    /// Inspects a SQLite file read-only and reports its current and supported schema versions.
    /// </summary>
    public DatabaseSchemaStatus InspectTenant(string tenantPath)
    {
        var fullPath = NormalizeTenantPath(tenantPath);
        AppLog.Debug($"Inspecting tenant database. File={Path.GetFileName(fullPath)}");

        // A missing or zero-length file is reported as a new database without opening it, so
        // inspecting never creates a file.
        if (!File.Exists(fullPath) || new FileInfo(fullPath).Length == 0)
        {
            return MigrationService.DescribeNewDatabase();
        }

        // A separate read-only factory keeps the tenant that is currently open untouched.
        var inspectionFactory = new SqliteConnectionFactory(_factory.PoolingEnabled);
        inspectionFactory.UseDatabase(fullPath, readOnly: true);
        return new MigrationService(inspectionFactory).Inspect();
    }

    /// <summary>
    /// Opens an existing tenant database, or creates and migrates a new one.
    /// </summary>
    /// <param name="tenantPath">Path to the .qrfdb tenant file; the extension is appended if missing.</param>
    /// <param name="readOnly">
    /// When <see langword="true"/>, opens the file read-only without running migrations and without
    /// seeding demo data, so the source database file stays unchanged.
    /// Must target an existing, non-empty tenant file; creating a new tenant requires a writable open.
    /// </param>
    /// <param name="seedDemoData">
    /// When <see langword="true"/> and <paramref name="readOnly"/> is <see langword="false"/>, a newly
    /// created empty tenant database is pre-filled with demo data for trying out the application.
    /// </param>
    /// <returns>Version information for the opened tenant database.</returns>
    public DatabaseMigrationResult OpenOrCreateTenant(
        string tenantPath,
        bool readOnly = false,
        bool seedDemoData = false,
        bool allowStandardCompanyRebind = false)
    {
        var fullPath = NormalizeTenantPath(tenantPath);
        // A zero-length file counts as new, the same as a missing one, so it gets migrated and can
        // be deleted on failure.
        var isNewDatabase = !File.Exists(fullPath) || new FileInfo(fullPath).Length == 0;

        AppLog.Info(
            $"Opening tenant database. File={Path.GetFileName(fullPath)}, New={isNewDatabase}, ReadOnly={readOnly}, SeedDemoData={seedDemoData}");

        if (readOnly && isNewDatabase)
        {
            throw new InvalidOperationException(AppText.T("ErrorNewTenantCannotBeReadOnly"));
        }

        // Switching the factory before the try means the catch can always clear it again.
        _factory.UseDatabase(fullPath, readOnly);
        CurrentTenantId = null;
        try
        {
            // The return value is discarded; the call runs so that a license problem stops the
            // open early.
            _enforcedCompanyNameProvider();

            if (readOnly)
            {
                var schemaStatus = _migrationService.Inspect();
                // A read-only open cannot upgrade, so an outdated schema is rejected instead of
                // being upgraded.
                if (schemaStatus.RequiresUpgrade)
                {
                    throw new DatabaseSchemaUpgradeRequiresWriteAccessException(
                        schemaStatus.FileVersion,
                        schemaStatus.CurrentVersion);
                }

                if (_tenantLicenseRegistryEnabled)
                {
                    CurrentTenantId = TenantLicenseRegistryService.ApplyOnTenantOpen(
                        _factory,
                        readOnly: true,
                        allowStandardCompanyRebind);
                }

                AppLog.Warning(
                    $"Tenant database opened read-only. File={Path.GetFileName(fullPath)}, SchemaVersion={schemaStatus.FileVersion}");
                return DatabaseMigrationResult.NoChanges(schemaStatus.FileVersion, schemaStatus.IsNewDatabase);
            }

            // Migrations must run before the registry, the seeding or the repository touch any
            // tables.
            var result = _migrationService.EnsureCreated();
            if (_tenantLicenseRegistryEnabled)
            {
                CurrentTenantId = TenantLicenseRegistryService.ApplyOnTenantOpen(
                    _factory,
                    readOnly: false,
                    allowStandardCompanyRebind);
            }

            // Demo data goes only into databases created by this call, never into existing files.
            if (isNewDatabase && seedDemoData)
            {
                new DemoDataSeeder(_factory).SeedIfEmpty();
                AppLog.Info($"Demo data seeded for a new tenant. File={Path.GetFileName(fullPath)}");
            }

            var companyRepository = new CompanyProfileRepository(
                _factory,
                _enforcedCompanyNameProvider,
                new AuditLogRepository(_factory));
            if (companyRepository.SynchronizeLicensedCompanyName())
            {
                AppLog.Info($"Company name synchronized from the signed Standard license. File={Path.GetFileName(fullPath)}");
            }

            if (_tenantLicenseRegistryEnabled)
            {
                TenantLicenseRegistryService.RefreshCurrentTenantCompanyName(_factory, CurrentTenantId);
            }

            AppLog.Info(
                $"Tenant database ready. File={Path.GetFileName(fullPath)}, Schema={result.FromVersion}->{result.ToVersion}, Upgraded={result.WasUpgraded}");
            return result;
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, nameof(OpenOrCreateTenant));
            // The factory and tenant id are reset so a failed open leaves no tenant half open.
            _factory.Clear();
            CurrentTenantId = null;
            if (isNewDatabase)
            {
                // Only files this call created are deleted; an existing tenant file is never
                // removed on failure.
                DeleteNewTenantFilesBestEffort(fullPath);
            }
            throw;
        }
    }

    /// <summary>
    /// Cheaply re-checks the currently open tenant against the selected installation's
    /// current primary signed tenant/version policy.
    /// </summary>
    public void RevalidateCurrentTenant(bool allowStandardCompanyRebind = false)
    {
        if (!_tenantLicenseRegistryEnabled || !_factory.HasOpenTenant)
        {
            return;
        }

        CurrentTenantId = TenantLicenseRegistryService.ApplyOnTenantOpen(
            _factory,
            _factory.IsReadOnly,
            allowStandardCompanyRebind);
    }

    private static void DeleteNewTenantFilesBestEffort(string databasePath)
    {
        // SQLite WAL and shared-memory sidecar files are removed together with the database.
        foreach (var path in new[] { databasePath, databasePath + "-wal", databasePath + "-shm" })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                AppLog.Error(exception, nameof(DeleteNewTenantFilesBestEffort));
            }
        }
    }

    /// <summary>
    /// Indicates whether the path has one of the tenant database file extensions used by VelteLio.
    /// </summary>
    /// <remarks>
    /// The <c>.qrfdb</c>, <c>.sqlite</c> and <c>.db</c> extensions are all recognized when
    /// picking a tenant database to open.
    /// </remarks>
    public static bool HasSupportedTenantExtension(string path)
    {
        return path.EndsWith(".qrfdb", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeTenantPath(string tenantPath)
    {
        if (!HasSupportedTenantExtension(tenantPath))
        {
            // A path without a known extension gets ".qrfdb" appended, so "Acme" becomes
            // "Acme.qrfdb".
            tenantPath += ".qrfdb";
        }

        return Path.GetFullPath(tenantPath);
    }
}
