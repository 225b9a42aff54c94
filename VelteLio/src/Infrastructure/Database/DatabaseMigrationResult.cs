namespace VelteLio.Infrastructure.Database;

/// <summary>
///     Result of updating the tenant database schema.
/// </summary>
public sealed record DatabaseMigrationResult(
    int FromVersion,
    int ToVersion,
    bool IsNewDatabase,
    IReadOnlyList<DatabaseMigrationStep> AppliedMigrations)
{
    /// <summary>
    ///     Indicates whether the schema was changed during the migration attempt.
    /// </summary>
    public bool WasUpgraded => FromVersion != ToVersion;

    /// <summary>
    /// Builds a result whose FromVersion equals ToVersion, so WasUpgraded is false and no steps are
    /// listed, even for a new database.
    /// </summary>
    public static DatabaseMigrationResult NoChanges(int version, bool isNewDatabase = false)
    {
        return new DatabaseMigrationResult(version, version, isNewDatabase, Array.Empty<DatabaseMigrationStep>());
    }
}
