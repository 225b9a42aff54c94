namespace VelteLio.Domain;

public sealed class AuditLogEntry
{
    public int Id { get; set; }
    public string Entity { get; set; } = string.Empty;
    /// <summary>
    /// Entity and EntityId together name the record that Action refers to.
    /// </summary>
    public int EntityId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Details { get; set; }
    public DateTime CreatedAt { get; set; }
}
