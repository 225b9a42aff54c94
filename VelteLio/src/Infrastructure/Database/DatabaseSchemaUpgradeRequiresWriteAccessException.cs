namespace VelteLio.Infrastructure.Database;

/// <summary>
///     Signals that the opened database is older than the current schema,
///     but the current user does not have write access required for the migration.
/// </summary>
public sealed class DatabaseSchemaUpgradeRequiresWriteAccessException : InvalidOperationException
{
    /// <summary>
    /// Raised when the file's version is below the target but the schema cannot be written; both
    /// versions feed the localized message and stay readable on the exception.
    /// </summary>
    public DatabaseSchemaUpgradeRequiresWriteAccessException(int fileVersion, int targetVersion)
        : base(AppText.Format("ErrorDatabaseSchemaUpgradeRequiresWriteAccess", fileVersion, targetVersion))
    {
        FileVersion = fileVersion;
        TargetVersion = targetVersion;
    }

    /// <summary>
    ///     Database user_version stored by the opened file.
    /// </summary>
    public int FileVersion { get; }

    /// <summary>
    ///     Schema version expected by the current application.
    /// </summary>
    public int TargetVersion { get; }
}
