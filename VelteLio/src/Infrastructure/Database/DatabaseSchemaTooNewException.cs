namespace VelteLio.Infrastructure.Database;

/// <summary>
///     Signals that the opened database was created by a newer schema than this application supports.
/// </summary>
public sealed class DatabaseSchemaTooNewException : InvalidOperationException
{
    /// <summary>
    /// The message is built from the versions before the properties are set, so callers can show it
    /// or read FileVersion above SupportedVersion separately.
    /// </summary>
    public DatabaseSchemaTooNewException(int fileVersion, int supportedVersion)
        : base(AppText.Format("ErrorDatabaseSchemaTooNew", fileVersion, supportedVersion))
    {
        FileVersion = fileVersion;
        SupportedVersion = supportedVersion;
    }

    /// <summary>
    ///     Database user_version stored by the opened file.
    /// </summary>
    public int FileVersion { get; }

    /// <summary>
    ///     Schema version supported by the current application.
    /// </summary>
    public int SupportedVersion { get; }
}
