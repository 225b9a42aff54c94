/*
 * Covers backup packages, the external backup job, the audit log and demo data. Each test works on
 * its own TestServices instance and disposes it at the end. Restoring and demo removal also go
 * through the static BackupService methods and a separately created SqliteConnectionFactory.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Tests;

public sealed class BackupAuditDemoJobsTests
{
    [Fact]
    public void Backup_package_is_restored_into_a_new_tenant_file_with_the_same_data()
    {
        using var s = new TestServices();
        var customer = s.AddCustomer("Gesichert AG");
        var backup = s.Backup.CreateManualBackup(Path.Combine(s.Directory, "sicherung.zip"));
        Assert.EndsWith(BackupService.BackupExtension, backup);
        // The fresh package must pass validation before it is restored.
        BackupService.ValidateBackupPackage(backup);

        // Restores into a folder that does not exist yet and returns the path of the new tenant
        // file. That file is then opened and becomes the current tenant.
        var restored = BackupService.RestoreBackupPackage(backup, Path.Combine(s.Directory, "wieder", "restored"));
        s.Tenant.OpenOrCreateTenant(restored);

        Assert.Equal(restored, s.Tenant.CurrentTenantPath);
        Assert.Equal("Gesichert AG", s.Customers.GetById(customer.Id)!.Name);
        // A tenant database is not a backup package, so restoring it is refused with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => BackupService.RestoreBackupPackage(s.TenantPath, Path.Combine(s.Directory, "x.qrfdb")));
    }

    [Fact]
    public void External_backup_is_written_to_the_configured_destination_and_the_status_turns_healthy()
    {
        using var s = new TestServices();
        // The program's pooled connections keep the WAL file open, so reading the tenant for the backup changes no file.
        using var held = s.ConnectionFactory.CreateConnection();
        held.Open();
        using (var read = held.CreateCommand()) { read.CommandText = "SELECT COUNT(*) FROM customers"; read.ExecuteScalar(); }
        // The status goes from NotConfigured to NeedsBackup once a destination is set, and to
        // Healthy after a successful run.
        var external = new ExternalBackupService(s.Backup, new AppSettingsService());
        Assert.Equal(ExternalBackupHealth.NotConfigured, external.GetStatus(s.TenantPath).Health);
        var destination = System.IO.Directory.CreateDirectory(Path.Combine(s.Directory, "usb")).FullName;
        external.Configure(s.TenantPath, destination);
        Assert.Equal(ExternalBackupHealth.NeedsBackup, external.GetStatus(s.TenantPath).Health);

        var run = external.BackupIfRequired(s.TenantPath, DateTimeOffset.Now);

        Assert.True(run.Succeeded);
        Assert.StartsWith(destination, run.BackupPath);
        var status = external.GetStatus(s.TenantPath);
        Assert.Equal((ExternalBackupHealth.Healthy, destination), (status.Health, status.DestinationRoot));
        // Right after a backup, a second call at the same moment is not even attempted.
        Assert.False(external.BackupIfRequired(s.TenantPath, DateTimeOffset.Now).Attempted);
        // Turns the external backup off again for this tenant path.
        external.Disable(s.TenantPath);
    }

    [Fact]
    public void A_change_writes_an_audit_entry_that_get_latest_returns_first()
    {
        using var s = new TestServices();
        var customer = s.AddCustomer();
        // Delete only deactivates the customer, so the audit entry records the action as
        // Deactivated.
        s.Customers.Delete(customer.Id);

        // GetLatest(1) yields exactly one entry, the most recent one.
        var latest = s.Audit.GetLatest(1).Single();

        Assert.Equal(("Customer", customer.Id, "Deactivated"), (latest.Entity, latest.EntityId, latest.Action));
    }

    [Fact]
    public void Demo_data_is_seeded_counted_and_removed()
    {
        using var s = new TestServices(seedDemoData: true);
        Assert.True(s.DemoData.CountDemoRecords() > 0);
        Assert.NotEmpty(s.DemoData.GetDemoInvoiceIds());

        // The program's factory pools connections, so a second removal meets the first one's
        // connection again.
        var pooled = new SqliteConnectionFactory();
        pooled.UseDatabase(s.TenantPath);
        var demoData = new DemoDataService(pooled);
        // The first removal deletes the demo records. The second, on the same pooled connection,
        // finds none and returns 0.
        demoData.RemoveDemoData();
        Assert.Equal(0, demoData.RemoveDemoData());
        // Empties the connection pools before the records are checked through the services of s.
        SqliteConnection.ClearAllPools();

        Assert.Equal(0, s.DemoData.CountDemoRecords());
        Assert.Empty(s.Customers.GetAll());
        Assert.Empty(s.Invoices.GetInvoices());
    }
}
