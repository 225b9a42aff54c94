namespace VelteLio.Application.Services;

/// <summary>
/// Hinweis-Status einer Standort-Prüfung.
/// </summary>
public enum TenantLocationRisk
{
    /// <summary>
    /// Only a local folder outside any known sync folder gives no warning.
    /// </summary>
    None,      // lokaler Ordner, keine Warnung
    /// <summary>
    /// A UNC path counts as a network share whether SMB or WebDAV serves it.
    /// </summary>
    NetworkShare, // UNC-Pfad (\\server\share) — SMB/WebDAV
    CloudSync     // lokaler Ordner in einem bekannten Cloud-Sync-Ordner
}
