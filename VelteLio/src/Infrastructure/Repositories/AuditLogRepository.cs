/*
 * Writes rows to and reads rows from the audit_log table. Each call opens its own connection from
 * the shared factory. Add returns without error when no tenant is open, so callers can log without
 * checking first. GetLatest returns up to max entries, newest first.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Infrastructure.Repositories;

public sealed class AuditLogRepository : IAuditLogRepository
{
    private readonly SqliteConnectionFactory _factory;
    public AuditLogRepository(SqliteConnectionFactory factory){_factory=factory;}
    public void Add(string entity,int entityId,string action,string? details=null)
    {
        // With no open tenant the entry is dropped and nothing is thrown.
        if (!_factory.HasOpenTenant)
            return;
        using SqliteConnection conn=_factory.CreateConnection();conn.Open();using SqliteCommand cmd=conn.CreateCommand();
        cmd.CommandText="INSERT INTO audit_log(entity,entity_id,action,details) VALUES($entity,$entity_id,$action,$details)";
        cmd.Parameters.AddValue("$entity",entity);cmd.Parameters.AddValue("$entity_id",entityId);cmd.Parameters.AddValue("$action",action);cmd.Parameters.AddValue("$details",details);cmd.ExecuteNonQuery();
    }
    public IReadOnlyList<AuditLogEntry> GetLatest(int max=500)
    {var list=new List<AuditLogEntry>();using SqliteConnection conn=_factory.CreateConnection();conn.Open();using SqliteCommand cmd=conn.CreateCommand();
    // Rows with the same created_at value are ordered by higher id first, so their order stays
    // fixed between calls.
    cmd.CommandText="SELECT * FROM audit_log ORDER BY created_at DESC, id DESC LIMIT $max";
    // A NULL created_at is reported as the current local time rather than failing the read.
    cmd.Parameters.AddValue("$max",max);using SqliteDataReader r=cmd.ExecuteReader();while(r.Read()){list.Add(new AuditLogEntry{Id=r.GetInt32(r.GetOrdinal("id")),Entity=DbUtils.GetStringOrEmpty(r,"entity"),EntityId=r.GetInt32(r.GetOrdinal("entity_id")),Action=DbUtils.GetStringOrEmpty(r,"action"),Details=DbUtils.GetNullableString(r,"details"),CreatedAt=DbUtils.GetNullableDateTime(r,"created_at")??DateTime.Now});}return list;}
}
