using System.IO;

namespace VelteLio.Application.Services;

/// <summary>
/// Result of evaluating a tenant location for risks.
/// </summary>
/// <param name="Risk">Detected risk category.</param>
/// <param name="ProviderName">Name of the matching cloud provider or sync engine, if applicable.</param>
public sealed record TenantLocationAssessment(TenantLocationRisk Risk, string? ProviderName);

/// <summary>
/// Checks whether a tenant database path points to a network share or a cloud-sync folder.
/// </summary>
/// <remarks>
/// Detection relies on <see cref="BackupDestinationDetector"/>. Paths are matched as
/// path prefixes (the evaluated tenant path must live inside a detected sync root).
/// </remarks>
public static class TenantLocationClassifier
{
    /// <summary>
    /// Evaluates the given tenant path against UNC paths, remote drives and detected sync roots.
    /// </summary>
    public static TenantLocationAssessment Assess(string tenantPath)
    {
        IReadOnlyList<BackupDestinationCandidate> syncRoots;
        try
        {
            // Only the detection of sync folders is guarded here; path and drive checks happen
            // below.
            syncRoots = new BackupDestinationDetector().Detect();
        }
        catch (Exception exception)
        {
            // Any detection failure must not break tenant open.
            AppLog.Error("Cloud-sync folder detection failed while assessing the tenant location.", exception);
            syncRoots = [];
        }

        return Assess(
            tenantPath,
            syncRoots,
            IsNetworkDrive);
    }

    /// <summary>
    /// Testable overload that accepts injected detection results instead of querying the OS.
    /// </summary>
    internal static TenantLocationAssessment Assess(
        string tenantPath,
        IEnumerable<BackupDestinationCandidate> syncRoots,
        Func<string, bool> isNetworkDrive)
    {
        var fullPath = Path.GetFullPath(tenantPath);

        // UNC paths are classified without calling the drive check. Network shares take priority
        // over cloud sync.
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal) || isNetworkDrive(fullPath))
        {
            return new TenantLocationAssessment(TenantLocationRisk.NetworkShare, null);
        }

        foreach (var root in syncRoots)
        {
            // The root is trimmed and a separator is added back, so a root "C:\Sync" does not
            // match the sibling "C:\SyncOld\x".
            var rootPath = Path.GetFullPath(root.Path).TrimEnd(Path.DirectorySeparatorChar);
            if (fullPath.StartsWith($"{rootPath}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            {
                return new TenantLocationAssessment(TenantLocationRisk.CloudSync, root.ProviderName);
            }
        }

        return new TenantLocationAssessment(TenantLocationRisk.None, null);
    }

    private static bool IsNetworkDrive(string fullPath)
    {
        try
        {
            var root = Path.GetPathRoot(fullPath);
            // Any error in the drive lookup is treated as "not a network drive" and so never
            // blocks opening the tenant.
            return !string.IsNullOrWhiteSpace(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
