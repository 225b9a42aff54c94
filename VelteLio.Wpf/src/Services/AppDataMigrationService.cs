using VelteLio.Application.Services;

namespace VelteLio.Wpf.Services;

/// <summary>
/// Moves the managed data file that a packaged (store) install kept in its redirected local
/// app-data folder into the program's own data folder, once, before anything opens it.
/// </summary>
internal static class AppDataMigrationService
{
    public static void MigratePackagedTenantDataIfNeeded(AppSettingsService settings)
    {
        try
        {
            var target = Path.Combine(AppDataPaths.TenantsDirectory, ManagedTenantService.TenantFileName);
            var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            // Data already in place always wins; nothing is copied over it.
            if (File.Exists(target) || !Directory.Exists(packages))
                return;

            var source = Directory.EnumerateDirectories(packages)
                .Select(package => Path.Combine(package, "LocalCache", "Local", "VelteLio", "Tenants"))
                .Where(directory => File.Exists(Path.Combine(directory, ManagedTenantService.TenantFileName)))
                .OrderByDescending(directory => File.GetLastWriteTimeUtc(Path.Combine(directory, ManagedTenantService.TenantFileName)))
                .FirstOrDefault();
            if (source is null)
                return;

            // The database, its WAL/SHM side files and the managed-tenant markers move together;
            // a lock file belongs to the process that held it and stays behind.
            Directory.CreateDirectory(AppDataPaths.TenantsDirectory);
            foreach (var file in Directory.EnumerateFiles(source).Where(file => !file.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)))
                File.Copy(file, Path.Combine(AppDataPaths.TenantsDirectory, Path.GetFileName(file)), overwrite: true);

            settings.TryMigrateTenantPathReferences(Path.Combine(source, ManagedTenantService.TenantFileName), target);
            AppLog.Info("Packaged tenant data was migrated to the local application data folder.");
        }
        catch (Exception exception)
        {
            AppLog.Error("Could not migrate packaged tenant data.", exception);
        }
    }
}
