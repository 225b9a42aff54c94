namespace VelteLio.Infrastructure.Database;

/// <summary>
///     Snapshot of the inspected database schema compared to the current application schema.
/// </summary>
public sealed record DatabaseSchemaStatus(
    int FileVersion,
    int CurrentVersion,
    bool IsNewDatabase,
    IReadOnlyList<DatabaseMigrationStep> PendingMigrations)
{
    /// <summary>
    ///     Indicates whether the database schema is behind the current application schema.
    /// </summary>
    public bool RequiresUpgrade => FileVersion < CurrentVersion;

    /// <summary>
    ///     Indicates whether the database schema is already current.
    /// </summary>
    public bool IsCurrent => FileVersion == CurrentVersion;
}
