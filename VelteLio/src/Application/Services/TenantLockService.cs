using System.Diagnostics;
using System.IO;
using System.Text;

namespace VelteLio.Application.Services;

/// <summary>
/// Thrown when a tenant database is already open for writing in another process.
/// </summary>
public sealed class TenantLockedException : IOException
{
    /// <summary>
    /// Creates a tenant-lock exception with optional metadata about the conflicting process.
    /// </summary>
    public TenantLockedException(string tenantPath, string? lockInfo, Exception? innerException = null)
        : base("The tenant write lock is already held by another process.", innerException)
    {
        TenantPath = tenantPath;
        LockInfo = lockInfo;
    }

    public string TenantPath { get; }

    public string? LockInfo { get; }
}

/// <summary>
/// Acquires an exclusive OS-level write lock on the tenant database file.
/// </summary>
/// <remarks>
/// A sidecar file named <c>&lt;tenant&gt;.lock</c> holds the write lock for the open read-write
/// database, preventing two application instances from writing the same customer file
/// simultaneously. Other processes may still read the lock file, so this is separate from
/// SQLite's own locking.
/// </remarks>
public sealed class TenantLockService : IDisposable
{
    private FileStream? _lockStream;

    /// <summary>
    /// Full path of the currently held sidecar lock file, or <see langword="null"/> if no lock is held.
    /// </summary>
    public string? CurrentLockPath { get; private set; }

    /// <summary>
    /// Full path of the tenant database currently protected by this service.
    /// </summary>
    public string? CurrentTenantPath { get; private set; }

    /// <summary>
    /// Indicates whether this instance currently holds a tenant write lock.
    /// </summary>
    public bool HasWriteLock => _lockStream is not null;

    /// <summary>
    /// Acquires the exclusive write lock for the given tenant path.
    /// </summary>
    public void AcquireWriteLock(string tenantPath)
    {
        // Any lock held before is released first, so one instance protects at most one tenant at a
        // time.
        Release();

        var fullTenantPath = Path.GetFullPath(tenantPath);
        var lockPath = fullTenantPath + ".lock";

        Directory.CreateDirectory(Path.GetDirectoryName(fullTenantPath)!);

        try
        {
            // FileShare.Read lets other processes read the holder details while a second writer
            // fails with an IOException, which is caught below.
            _lockStream = new FileStream(
                lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.Read);

            // Truncating the file removes leftover metadata from a previous holder, for example
            // one that crashed.
            _lockStream.SetLength(0);

            // leaveOpen keeps the stream, and with it the lock, open after the writer is disposed.
            using var writer = new StreamWriter(_lockStream, new UTF8Encoding(false), leaveOpen: true);
            writer.WriteLine($"Tenant={fullTenantPath}");
            writer.WriteLine($"User={Environment.UserDomainName}\\{Environment.UserName}");
            writer.WriteLine($"Machine={Environment.MachineName}");
            writer.WriteLine($"ProcessId={Environment.ProcessId}");
            writer.WriteLine($"ProcessName={Process.GetCurrentProcess().ProcessName}");
            writer.WriteLine($"LockedAt={DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            writer.Flush();
            // Flushing to disk makes the holder details readable by other instances right away.
            _lockStream.Flush(true);
            _lockStream.Position = 0;

            CurrentLockPath = lockPath;
            CurrentTenantPath = fullTenantPath;
        }
        catch (IOException innerException)
        {
            // An empty result from reading the holder details becomes null on the exception, so
            // callers test only for null.
            var lockInfo = TryReadLockInfo(lockPath);
            var exception = new TenantLockedException(
                fullTenantPath,
                string.IsNullOrWhiteSpace(lockInfo) ? null : lockInfo,
                innerException);

            AppLog.Warning(
                "Tenant write lock acquisition was rejected. TenantFile=" + Path.GetFileName(fullTenantPath));
            AppLog.Error("Could not acquire the tenant write lock.", exception);
            throw exception;
        }
    }

    /// <summary>
    /// Attempts to acquire the lock without throwing; when unavailable, <paramref name="lockInfo"/> contains details.
    /// </summary>
    public bool TryAcquireWriteLock(string tenantPath, out string? lockInfo)
    {
        try
        {
            AcquireWriteLock(tenantPath);
            lockInfo = null;
            return true;
        }
        catch (TenantLockedException exception)
        {
            AppLog.Error("The tenant write lock is unavailable.", exception);
            AppLog.Warning(
                "A tenant was opened while another process already held its write lock.");
            lockInfo = exception.LockInfo;
            return false;
        }
    }

    /// <summary>
    /// Reads raw metadata from an existing tenant lock file (best effort).
    /// </summary>
    public string? ReadLockInfo(string tenantPath)
    {
        var fullTenantPath = Path.GetFullPath(tenantPath);
        return TryReadLockInfo(fullTenantPath + ".lock");
    }

    /// <summary>
    /// Releases the current write lock and deletes the sidecar lock file.
    /// </summary>
    public void Release()
    {
        // The state is cleared before the file is deleted, so a failed delete still leaves the
        // service unlocked.
        var path = CurrentLockPath;
        CurrentLockPath = null;
        CurrentTenantPath = null;

        if (_lockStream is not null)
        {
            // The stream is closed before the delete, because on Windows the open handle would
            // block it.
            _lockStream.Dispose();
            _lockStream = null;
        }

        if (!string.IsNullOrWhiteSpace(path))
        {
            try { File.Delete(path); }
            catch (Exception exception)
            {
                AppLog.Error("Could not delete a released tenant lock file.", exception);
            }
        }
    }

    /// <summary>
    /// Releases the lock when the service is disposed.
    /// </summary>
    public void Dispose() => Release();

    private static string? TryReadLockInfo(string lockPath)
    {
        try
        {
            // A missing file and an unreadable file both return an empty string, never null.
            return File.Exists(lockPath) ? File.ReadAllText(lockPath) : string.Empty;
        }
        catch (Exception exception)
        {
            AppLog.Error("Could not read tenant lock information.", exception);
            return string.Empty;
        }
    }
}
