namespace VelteLio.Infrastructure.Database;

/// <summary>
///     Signals that the opened SQLite database is not a supported VelteLio tenant.
/// </summary>
public sealed class UnsupportedTenantDatabaseException : InvalidOperationException
{
    /// <summary>
    /// The optional inner exception keeps the underlying failure that showed the file is not a
    /// supported tenant.
    /// </summary>
    public UnsupportedTenantDatabaseException(Exception? innerException = null)
        : base(AppText.T("ErrorUnsupportedTenantDatabase"), innerException)
    {
    }
}
