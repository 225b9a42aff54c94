/*
 * Persists application-wide preferences in a single XML settings file: default and last-opened
 * tenant, known tenant paths by id, per-tenant dunning output folders, external backup state, news
 * notification flags and free-form keyed preferences. Each operation that touches the settings
 * takes the shared static lock, reloads the whole document through LoadDocument, edits it and
 * writes it back through SaveDocument. Nothing is cached between calls, so separate instances see
 * each other's changes. LoadDocument falls back to a legacy file location and legacy language
 * files, and writes the migrated result to the active path. Invalid XML is moved aside and its
 * backup path can be collected once, while an active file that stays unreadable blocks saving.
 * Failures are logged and turned into defaults or no-ops; only argument checks and path
 * normalization done before the try blocks can throw.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using VelteLio.Domain;

namespace VelteLio.Application.Services;

/// <summary>
/// Stores global, non-sensitive application defaults.
/// Mandanteninhaltsdaten liegen weiterhin im SQLite-Mandanten.
/// </summary>
public sealed class AppSettingsService
{
    /// <summary>
    /// Static, so every AppSettingsService instance serializes on the same lock. It also guards the
    /// two static status fields below, which are only written by LoadDocument calls made while this
    /// lock is held.
    /// </summary>
    private static readonly object Sync = new();

    private static readonly string SettingsDirectory = AppDataPaths.UserSettingsDirectory;

    /// <summary>
    /// The active file lives under the per-user settings directory. The legacy file at the data
    /// root is only read as a fallback when the active file yields no document, and saves never
    /// target it.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(SettingsDirectory, "settings.xml");
    private static readonly string LegacySettingsPath = Path.Combine(AppDataPaths.RootDirectory, "settings.xml");

    /// <summary>
    /// Refreshed on each read of the active file. It is true only when that read ended as
    /// Unreadable (an I/O or permission failure, or invalid XML that could not be moved), and
    /// SaveDocument then refuses to overwrite the file. A later successful read resets it.
    /// </summary>
    private static bool _lastReadFailed;
    /// <summary>
    /// Holds the latest backup path of an active file that was set aside. It stays until
    /// TakeCorruptSettingsBackupPath collects it, and a later clean read does not clear it.
    /// </summary>
    private static string? _corruptSettingsBackupPath;

    /// <summary>
    /// Gibt den rotierten Pfad der defekten Einstellungsdatei genau einmal zurück.
    /// Fehler beim Laden der Einstellungen dürfen die Sitzung nicht blockieren;
    /// UI oder Selbstdiagnose können die Information aber explizit abholen.
    /// </summary>
    public static string? TakeCorruptSettingsBackupPath()
    {
        // Takes Sync because LoadDocument writes the field while holding the same lock, so reading
        // and clearing happen as one step.
        lock (Sync)
        {
            var result = _corruptSettingsBackupPath;
            _corruptSettingsBackupPath = null;
            return result;
        }
    }

    public string? LoadPreference(string key)
    {
        // Keys are trimmed and used as element names directly under the root, so a key such as
        // LastTenantPath reads the same element the dedicated methods use. A key that is not a
        // valid XML name makes the name conversion throw XmlException, which the catch below turns
        // into null.
        if (string.IsNullOrWhiteSpace(key))
            return null;

        lock (Sync)
        {
            try
            {
                var doc = LoadDocument();
                var value = doc.Root?.Element(key.Trim())?.Value;
                // Blank text counts as unset: '  ' gives null and ' de ' gives 'de'.
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch (Exception ex)
            {
                AppLog.Error($"Could not load user preference '{key}'.", ex);
                return null;
            }
        }
    }

    public void SavePreference(string key, string value)
    {
        // A blank value returns without touching the file, so an existing preference cannot be
        // cleared through this method.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            return;

        lock (Sync)
        {
            try
            {
                var doc = LoadDocument();
                // Root is non-null because LoadDocument always returns a document with a root
                // element.
                SetElement(doc.Root!, key.Trim(), value.Trim());
                SaveDocument(doc);
            }
            catch (Exception ex)
            {
                AppLog.Error($"Could not save user preference '{key}'.", ex);
            }
        }
    }

    public bool LoadNewsNotificationsEnabled()
    {
        lock (Sync)
        {
            try
            {
                var element = LoadDocument().Root?.Element("NewsNotificationsEnabled");
                // Defaults to enabled: a missing element or unparseable text gives true, and only
                // text that bool.TryParse reads as false (e.g. 'False') gives false.
                return !bool.TryParse(element?.Value, out var enabled) || enabled;
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not load the news notification preference.", ex);
                return true;
            }
        }
    }

    public void SaveNewsNotificationsEnabled(bool enabled)
    {
        lock (Sync)
        {
            try
            {
                var document = LoadDocument();
                // bool.ToString writes 'True' or 'False', which bool.TryParse reads back
                // case-insensitively.
                SetElement(document.Root!, "NewsNotificationsEnabled", enabled.ToString());
                SaveDocument(document);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save the news notification preference.", ex);
            }
        }
    }

    public IReadOnlySet<int> LoadNewsNotificationKnownIds()
    {
        lock (Sync)
        {
            try
            {
                var value = LoadDocument().Root?.Element("NewsNotificationKnownIds")?.Value;
                if (string.IsNullOrWhiteSpace(value))
                    return new HashSet<int>();

                // Parses the comma list leniently: non-numeric parts map to 0 and are dropped
                // together with zero and negative ids, so '3, 1,x,0,,-2' gives {3, 1}.
                return value
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(part => int.TryParse(part, out var id) ? id : 0)
                    .Where(id => id > 0)
                    .ToHashSet();
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not load the handled news notification IDs.", ex);
                return new HashSet<int>();
            }
        }
    }

    public void SaveNewsNotificationKnownIds(IEnumerable<int> ids)
    {
        // Null is rejected before locking; every later failure is only logged.
        ArgumentNullException.ThrowIfNull(ids);

        lock (Sync)
        {
            try
            {
                var document = LoadDocument();
                // Stored as a sorted list of positive ids without duplicates, so [5, 2, 5, -1]
                // becomes '2,5'. An empty input stores an empty element, which loads back as an
                // empty set.
                var serialized = string.Join(
                    ',',
                    ids.Where(id => id > 0).Distinct().OrderBy(id => id));
                SetElement(document.Root!, "NewsNotificationKnownIds", serialized);
                SaveDocument(document);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save the handled news notification IDs.", ex);
            }
        }
    }

    public (string? TenantId, string? TenantPath) LoadDefaultTenant()
    {
        lock (Sync)
        {
            try
            {
                var root = LoadDocument().Root;
                // Both values are read and blanked to null independently, so a file that holds
                // only one of them yields a half-filled tuple.
                var tenantId = root?.Element("DefaultTenantId")?.Value?.Trim();
                var tenantPath = root?.Element("DefaultTenantPath")?.Value?.Trim();
                return (
                    string.IsNullOrWhiteSpace(tenantId) ? null : tenantId,
                    string.IsNullOrWhiteSpace(tenantPath) ? null : tenantPath);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not load the default tenant from application settings.", ex);
                return (null, null);
            }
        }
    }

    public void SaveDefaultTenant(string tenantId, string tenantPath)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(tenantPath))
            return;

        lock (Sync)
        {
            try
            {
                var doc = LoadDocument();
                SetElement(doc.Root!, "DefaultTenantId", tenantId.Trim());
                // Stored as a full path, with relative input resolved against the current
                // directory, so TryMigrateTenantPathReferences can match it later.
                SetElement(doc.Root!, "DefaultTenantPath", Path.GetFullPath(tenantPath));
                SaveDocument(doc);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save the default tenant to application settings.", ex);
            }
        }
    }

    public void ClearDefaultTenant()
    {
        lock (Sync)
        {
            try
            {
                // Without any settings file there is nothing to clear. Returning here also keeps
                // LoadDocument from creating and saving a fresh file just for this call.
                if (!File.Exists(SettingsPath) && !File.Exists(LegacySettingsPath))
                    return;

                var doc = LoadDocument();
                doc.Root?.Element("DefaultTenantId")?.Remove();
                doc.Root?.Element("DefaultTenantPath")?.Remove();
                SaveDocument(doc);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not clear the default tenant from application settings.", ex);
            }
        }
    }

    public void SaveKnownTenantPath(string tenantId, string tenantPath)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(tenantPath))
            return;

        lock (Sync)
        {
            try
            {
                var document = LoadDocument();
                var root = document.Root!;
                // Entries are stored as Tenant elements with an id attribute and the path as text,
                // under a TenantPaths container that is created on first use.
                var container = root.Element("TenantPaths");
                if (container is null)
                {
                    container = new XElement("TenantPaths");
                    root.Add(container);
                }

                // Ids match trimmed and case-insensitively, so 'ABC' updates an entry saved as
                // 'abc'. The first match is updated and keeps its stored id spelling.
                var existing = container.Elements("Tenant")
                    .FirstOrDefault(x => string.Equals(x.Attribute("id")?.Value, tenantId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    existing = new XElement("Tenant", new XAttribute("id", tenantId.Trim()));
                    container.Add(existing);
                }

                // Setting Value replaces the element's whole content with the normalized full
                // path.
                existing.Value = Path.GetFullPath(tenantPath);
                SaveDocument(document);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save the known tenant path to application settings.", ex);
            }
        }
    }

    public string? LoadKnownTenantPath(string tenantId)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            return null;

        lock (Sync)
        {
            try
            {
                var container = LoadDocument().Root?.Element("TenantPaths");
                // Uses the same case-insensitive id match as SaveKnownTenantPath; the first
                // matching entry wins.
                var value = container?.Elements("Tenant")
                    .FirstOrDefault(x => string.Equals(x.Attribute("id")?.Value, tenantId.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?.Value;
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not load a known tenant path from application settings.", ex);
                return null;
            }
        }
    }

    public string? LoadLastTenantPath()
    {
        lock (Sync)
        {
            try
            {
                var value = LoadDocument().Root?.Element("LastTenantPath")?.Value;
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not load the last tenant path from application settings.", ex);
                return null;
            }
        }
    }

    public void SaveLastTenantPath(string tenantPath)
    {
        if (string.IsNullOrWhiteSpace(tenantPath))
            return;

        lock (Sync)
        {
            try
            {
                var document = LoadDocument();
                var root = document.Root!;
                SetElement(root, "LastTenantPath", Path.GetFullPath(tenantPath));
                // Also stamps the open time as local time with offset in round-trip format.
                // ClearLastTenantPath removes this stamp together with the path.
                SetElement(root, "LastTenantOpenedAt", DateTimeOffset.Now.ToString("O"));
                SaveDocument(document);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save the last tenant path to application settings.", ex);
            }
        }
    }

    public void ClearLastTenantPath()
    {
        lock (Sync)
        {
            try
            {
                // Same early return as ClearDefaultTenant: there is nothing to clear, and no file
                // gets created.
                if (!File.Exists(SettingsPath) && !File.Exists(LegacySettingsPath))
                    return;

                var document = LoadDocument();
                document.Root?.Element("LastTenantPath")?.Remove();
                document.Root?.Element("LastTenantOpenedAt")?.Remove();
                SaveDocument(document);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not clear the last tenant path from application settings.", ex);
            }
        }
    }

    /// <summary>
    /// Rewrites stored references from one tenant path to another. Returns false only for blank
    /// input or a failure inside the lock; true covers both rewritten references and the cases
    /// where nothing needed changing.
    /// </summary>
    internal bool TryMigrateTenantPathReferences(string? oldTenantPath, string? newTenantPath)
    {
        if (string.IsNullOrWhiteSpace(oldTenantPath) || string.IsNullOrWhiteSpace(newTenantPath))
            return false;

        // Normalization runs outside the try, so an exception from GetFullPath here reaches the
        // caller instead of becoming false.
        var oldFullPath = Path.GetFullPath(oldTenantPath);
        var newFullPath = Path.GetFullPath(newTenantPath);
        // The comparison ignores case, so C:\A\T.db and c:\a\t.db count as the same path and
        // nothing is rewritten.
        if (string.Equals(oldFullPath, newFullPath, StringComparison.OrdinalIgnoreCase))
            return true;

        lock (Sync)
        {
            try
            {
                if (!File.Exists(SettingsPath) && !File.Exists(LegacySettingsPath))
                    return true;

                var document = LoadDocument();
                var root = document.Root!;
                var changed = false;

                // Five places can reference a tenant path: the last and default tenant elements,
                // known tenant entries, and the tenant attribute of dunning directory and external
                // backup entries. PathMatches normalizes each candidate, so stored relative or
                // untrimmed paths still match, while tenant ids and LastTenantOpenedAt stay
                // untouched.
                var last = root.Element("LastTenantPath");
                if (PathMatches(last?.Value, oldFullPath))
                {
                    last!.Value = newFullPath;
                    changed = true;
                }

                var def = root.Element("DefaultTenantPath");
                if (PathMatches(def?.Value, oldFullPath))
                {
                    def!.Value = newFullPath;
                    changed = true;
                }

                // Every matching entry is rewritten, not just the first.
                foreach (var tenant in root.Element("TenantPaths")?.Elements("Tenant") ?? Enumerable.Empty<XElement>())
                {
                    if (!PathMatches(tenant.Value, oldFullPath))
                        continue;

                    tenant.Value = newFullPath;
                    changed = true;
                }

                foreach (var dir in root.Element("DunningOutputDirectories")?.Elements("Directory") ?? Enumerable.Empty<XElement>())
                {
                    var attr = dir.Attribute("tenant");
                    if (!PathMatches(attr?.Value, oldFullPath))
                        continue;

                    attr!.Value = newFullPath;
                    changed = true;
                }

                foreach (var backup in root.Element("ExternalBackups")?.Elements("Backup") ?? Enumerable.Empty<XElement>())
                {
                    var attr = backup.Attribute("tenant");
                    if (!PathMatches(attr?.Value, oldFullPath))
                        continue;

                    attr!.Value = newFullPath;
                    changed = true;
                }

                // Saving only when something changed avoids rewriting the file for tenants that
                // have no stored references.
                if (changed)
                    SaveDocument(document);

                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not migrate tenant path references in application settings.", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// A null or invalid tenantPath throws from GetFullPath here, before the lock, instead of
    /// falling back to the default.
    /// </summary>
    public string LoadDunningOutputDirectory(string tenantPath)
    {
        var fullTenantPath = Path.GetFullPath(tenantPath);

        lock (Sync)
        {
            try
            {
                var container = LoadDocument().Root?.Element("DunningOutputDirectories");
                // The tenant attribute is compared as stored, ignoring case but without
                // renormalizing. SaveDunningOutputDirectory writes full paths, so its entries
                // match.
                var value = container?.Elements("Directory")
                    .FirstOrDefault(x => string.Equals(x.Attribute("tenant")?.Value, fullTenantPath, StringComparison.OrdinalIgnoreCase))
                    ?.Value;

                if (!string.IsNullOrWhiteSpace(value))
                    return Path.GetFullPath(value.Trim());
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not load the dunning output directory from application settings.", ex);
            }
        }

        // Fallback used both when no entry exists and when loading failed:
        // Documents/VelteLio/Mahnungen/<tenant file name>.
        var documentsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // When the documents folder cannot be resolved, the application data root takes its place.
        if (string.IsNullOrWhiteSpace(documentsDirectory))
            documentsDirectory = AppDataPaths.RootDirectory;

        // For example, tenant D:\Daten\Kanzlei.sqlite gives
        // <Documents>\VelteLio\Mahnungen\Kanzlei.
        var tenantName = Path.GetFileNameWithoutExtension(fullTenantPath);
        return Path.Combine(
            documentsDirectory,
            "VelteLio",
            "Mahnungen",
            SafeDirectoryName(tenantName));
    }

    public void SaveDunningOutputDirectory(string tenantPath, string outputDirectory)
    {
        if (string.IsNullOrWhiteSpace(tenantPath) || string.IsNullOrWhiteSpace(outputDirectory))
            return;

        lock (Sync)
        {
            try
            {
                // Both paths are normalized inside the try, so invalid input is logged instead of
                // thrown.
                var fullTenantPath = Path.GetFullPath(tenantPath);
                var fullOutputDirectory = Path.GetFullPath(outputDirectory);
                var doc = LoadDocument();
                var root = doc.Root!;

                var container = root.Element("DunningOutputDirectories");
                if (container is null)
                {
                    container = new XElement("DunningOutputDirectories");
                    root.Add(container);
                }

                // Keeps one Directory entry per tenant full path: saving again for the same tenant
                // overwrites its directory instead of adding a second entry.
                var existing = container.Elements("Directory")
                    .FirstOrDefault(x => string.Equals(x.Attribute("tenant")?.Value, fullTenantPath, StringComparison.OrdinalIgnoreCase));

                if (existing is null)
                {
                    existing = new XElement("Directory", new XAttribute("tenant", fullTenantPath));
                    container.Add(existing);
                }

                existing.Value = fullOutputDirectory;
                SaveDocument(doc);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save the dunning output directory to application settings.", ex);
            }
        }
    }

    public ExternalBackupSettings LoadExternalBackupSettings(string tenantPath)
    {
        if (string.IsNullOrWhiteSpace(tenantPath))
            return ExternalBackupSettings.Default;

        var fullTenantPath = Path.GetFullPath(tenantPath);

        lock (Sync)
        {
            try
            {
                var doc = LoadDocument();
                var element = FindExternalBackupElement(doc.Root!, fullTenantPath);
                if (element is null)
                    return ExternalBackupSettings.Default;

                // Each field falls back on its own: a missing or invalid Enabled gives false,
                // OpenCount gives 0, RetentionCount gives the class default, and timestamps and
                // strings give null. Values are not clamped here; ranges are only enforced when
                // saving.
                return new ExternalBackupSettings(
                    Enabled: ParseBool(element.Element("Enabled")?.Value),
                    DestinationRoot: NormalizeOptionalPath(element.Element("DestinationRoot")?.Value),
                    LastSuccessfulBackupUtc: ParseDateTimeOffset(element.Element("LastSuccessfulBackupUtc")?.Value),
                    LastAttemptUtc: ParseDateTimeOffset(element.Element("LastAttemptUtc")?.Value),
                    LastReminderUtc: ParseDateTimeOffset(element.Element("LastReminderUtc")?.Value),
                    OpenCount: ParseInt(element.Element("OpenCount")?.Value, 0),
                    RetentionCount: ParseInt(element.Element("RetentionCount")?.Value, ExternalBackupSettings.DefaultRetentionCount),
                    LastError: NormalizeOptionalString(element.Element("LastError")?.Value));
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not load the external backup settings.", ex);
                return ExternalBackupSettings.Default;
            }
        }
    }

    public void SaveExternalBackupSettings(string tenantPath, ExternalBackupSettings settings)
    {
        if (string.IsNullOrWhiteSpace(tenantPath))
            return;
        // The blank-path check runs first, so a null settings object with a blank path returns
        // silently instead of throwing.
        ArgumentNullException.ThrowIfNull(settings);

        var fullTenantPath = Path.GetFullPath(tenantPath);

        lock (Sync)
        {
            try
            {
                var document = LoadDocument();
                var root = document.Root!;
                var container = root.Element("ExternalBackups");
                if (container is null)
                {
                    container = new XElement("ExternalBackups");
                    root.Add(container);
                }

                var element = FindExternalBackupElement(root, fullTenantPath);
                if (element is null)
                {
                    element = new XElement("Backup", new XAttribute("tenant", fullTenantPath));
                    container.Add(element);
                }

                // Written as lowercase 'true' or 'false', which ParseBool reads back.
                SetElement(element, "Enabled", settings.Enabled ? "true" : "false");
                SetOptionalElement(element, "DestinationRoot", settings.DestinationRoot);
                // Timestamps are converted to UTC and stored in round-trip format, which
                // ParseDateTimeOffset reads back with RoundtripKind. A null timestamp removes its
                // element through SetOptionalElement.
                SetOptionalElement(element, "LastSuccessfulBackupUtc", settings.LastSuccessfulBackupUtc?.ToUniversalTime().ToString("O"));
                SetOptionalElement(element, "LastAttemptUtc", settings.LastAttemptUtc?.ToUniversalTime().ToString("O"));
                SetOptionalElement(element, "LastReminderUtc", settings.LastReminderUtc?.ToUniversalTime().ToString("O"));
                // Counts are clamped on write, so an OpenCount of -3 is stored as 0 and a
                // RetentionCount of 0 as 1. Invariant culture keeps the digits parseable by
                // ParseInt.
                SetElement(element, "OpenCount", Math.Max(0, settings.OpenCount).ToString(CultureInfo.InvariantCulture));
                SetElement(element, "RetentionCount", Math.Max(1, settings.RetentionCount).ToString(CultureInfo.InvariantCulture));
                SetOptionalElement(element, "LastError", settings.LastError);
                SaveDocument(document);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not save the external backup settings.", ex);
            }
        }
    }

    /// <summary>
    /// Builds the working document from the active file if it parses, else the legacy file, else an
    /// empty VelteLioSettings root. A document that did not come from the active file, or that
    /// gained a migrated language, is written to the active path at once, so the legacy file
    /// normally stops being read after that. Reading the active file first refreshes
    /// _lastReadFailed before that save runs.
    /// </summary>
    private static XDocument LoadDocument()
    {
        Directory.CreateDirectory(SettingsDirectory);

        var activeDocument = TryLoadDocument(SettingsPath);
        var shouldWrite = activeDocument is null;
        var document = activeDocument ?? TryLoadDocument(LegacySettingsPath) ?? new XDocument(new XElement("VelteLioSettings"));
        if (document.Root is null)
        {
            document.Add(new XElement("VelteLioSettings"));
            shouldWrite = true;
        }

        var root = document.Root!;
        // The language migration only runs while no UiLanguage element exists, so a stored choice
        // is never replaced by the old text files.
        if (root.Element("UiLanguage") is null)
        {
            var legacyLanguage = TryLoadLegacyLanguage();
            if (legacyLanguage is not null)
            {
                root.Add(new XElement("UiLanguage", legacyLanguage.Value.ToString()));
                shouldWrite = true;
            }
        }

        // If the active file was unreadable, SaveDocument's guard skips this write and leaves the
        // unparsed file in place.
        if (shouldWrite)
            SaveDocument(document);

        return document;
    }

    /// <summary>
    /// Wraps ReadSettingsFile and records status only for the active path. A corrupt legacy file is
    /// still set aside by ReadSettingsFile, but its backup path is not reported.
    /// </summary>
    private static XDocument? TryLoadDocument(string path)
    {
        var result = ReadSettingsFile(path, out var issue, out var backupPath);
        if (string.Equals(path, SettingsPath, StringComparison.OrdinalIgnoreCase))
        {
            // Wenn der aktive Pfad noch existiert, aber nicht gelesen werden konnte,
            // dürfen wir ihn nicht mit einem anschließenden Save überschreiben.
            _lastReadFailed = issue == SettingsReadIssue.Unreadable;
            if (backupPath is not null)
                _corruptSettingsBackupPath = backupPath;
        }

        return result;
    }

    /// <summary>
    /// Outcome of ReadSettingsFile: None also covers a missing file, Corrupt means invalid XML that
    /// was moved aside, and Unreadable means the file stays in place but could not be used.
    /// </summary>
    internal enum SettingsReadIssue
    {
        None,
        Corrupt,
        Unreadable
    }

    /// <summary>
    /// Returns null for a missing file. Exceptions other than XML, I/O and permission failures are
    /// not caught here and reach the caller.
    /// </summary>
    internal static XDocument? ReadSettingsFile(string path, out SettingsReadIssue issue, out string? corruptBackupPath)
    {
        issue = SettingsReadIssue.None;
        corruptBackupPath = null;

        if (!File.Exists(path))
            return null;

        try
        {
            var doc = XDocument.Load(path);
            // A document without a root goes through the same set-aside path as invalid XML.
            return doc.Root is null
                ? throw new XmlException("The settings file has no root element.")
                : doc;
        }
        // Nur ein korrupter XML-Inhalt rechtfertigt das Beiseitelegen der Datei.
        // I/O- oder Berechtigungsfehler lassen die Datei unverändert.
        catch (XmlException ex)
        {
            AppLog.Error($"Application settings XML '{path}' is invalid and will not be used.", ex);
            // The backup sits next to the original with a 14-digit local timestamp suffix.
            // overwrite: true replaces an earlier backup made within the same second.
            var backupPath = $"{path}.corrupt-{DateTime.Now:yyyyMMddHHmmss}";
            try
            {
                File.Move(path, backupPath, overwrite: true);
                issue = SettingsReadIssue.Corrupt;
                corruptBackupPath = backupPath;
                AppLog.Warning($"Corrupt application settings were set aside. Backup={Path.GetFileName(backupPath)}");
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("Could not set aside the corrupt application settings.", ex2);
                // If the move fails, the invalid file remains at its path, so it is reported as
                // Unreadable to keep later saves from replacing it.
                issue = SettingsReadIssue.Unreadable;
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error($"Application settings '{path}' could not be read; they are left untouched.", ex);
            issue = SettingsReadIssue.Unreadable;
            return null;
        }
    }

    /// <summary>
    /// Returns the language from the first legacy file that exists and parses as CustomerLanguage,
    /// ignoring case. A path that fails is logged and the next one is tried; Enum.TryParse also
    /// accepts numeric text.
    /// </summary>
    private static CustomerLanguage? TryLoadLegacyLanguage()
    {
        foreach (var legacyPath in LegacyLanguagePaths())
        {
            try
            {
                if (File.Exists(legacyPath) && Enum.TryParse<CustomerLanguage>(File.ReadAllText(legacyPath).Trim(), ignoreCase: true, out var legacyLanguage))
                    return legacyLanguage;
            }
            catch (Exception ex)
            {
                AppLog.Error($"Could not migrate the legacy UI language preference from '{legacyPath}'.", ex);
            }
        }

        return null;
    }

    /// <summary>
    /// Yields the data-root file first, then the one under LocalApplicationData\VelteLio, skipping
    /// the second when both resolve to the same path so it is not read twice.
    /// </summary>
    private static IEnumerable<string> LegacyLanguagePaths()
    {
        var rootLegacyPath = Path.Combine(AppDataPaths.RootDirectory, "ui-language.txt");
        yield return rootLegacyPath;

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            var localLegacyPath = Path.Combine(localAppData, "VelteLio", "ui-language.txt");
            if (!string.Equals(localLegacyPath, rootLegacyPath, StringComparison.OrdinalIgnoreCase))
                yield return localLegacyPath;
        }
    }

    /// <summary>
    /// Compares a stored path with an already normalized one. Blank values never match, and a
    /// stored path that GetFullPath rejects is logged and treated as no match, so one bad entry
    /// does not abort the whole migration.
    /// </summary>
    private static bool PathMatches(string? candidate, string expectedFullPath)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        try
        {
            return string.Equals(Path.GetFullPath(candidate.Trim()), expectedFullPath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not normalize a tenant path while migrating application settings.", ex);
            return false;
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then moves it over
    /// settings.xml, so a failed write leaves the previous file in place. Exceptions from Save or
    /// Move propagate to the calling method's catch.
    /// </summary>
    private static void SaveDocument(XDocument document)
    {
        // Refuses to save while the last read of an existing active file was Unreadable, so
        // content that could not be parsed is not replaced by a document built without it.
        if (_lastReadFailed && File.Exists(SettingsPath))
        {
            AppLog.Warning("Application settings were not saved because the existing file could not be read.");
            return;
        }

        Directory.CreateDirectory(SettingsDirectory);
        var temporaryPath = $"{SettingsPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            document.Save(temporaryPath);
            File.Move(temporaryPath, SettingsPath, overwrite: true);
        }
        finally
        {
            try
            {
                // The temporary file is only left behind when Save or Move threw; after a
                // successful move it no longer exists.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch (Exception ex)
            {
                AppLog.Error("Could not remove the temporary application settings file.", ex);
            }
        }
    }

    /// <summary>
    /// Updates the first child with that name, or appends a new child at the end of the parent.
    /// </summary>
    private static void SetElement(XElement root, string name, string value)
    {
        var element = root.Element(name);
        if (element is null)
        {
            root.Add(new XElement(name, value));
            return;
        }

        element.Value = value;
    }

    /// <summary>
    /// Matches the tenant attribute as stored, ignoring case; both callers pass an already
    /// normalized full path.
    /// </summary>
    private static XElement? FindExternalBackupElement(XElement root, string fullTenantPath)
    {
        var container = root.Element("ExternalBackups");
        if (container is null)
            return null;

        return container.Elements("Backup")
            .FirstOrDefault(x => string.Equals(x.Attribute("tenant")?.Value, fullTenantPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A blank value removes the element instead of storing an empty one, so loaders see null;
    /// other values are stored trimmed.
    /// </summary>
    private static void SetOptionalElement(XElement root, string name, string? value)
    {
        var element = root.Element(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            element?.Remove();
            return;
        }

        SetElement(root, name, value.Trim());
    }

    /// <summary>
    /// Only parseable true text yields true; missing or invalid text gives false.
    /// </summary>
    private static bool ParseBool(string? value)
        => bool.TryParse(value, out var parsed) && parsed;

    /// <summary>
    /// Parses as an invariant-culture integer, so '1,5' or an empty value returns the fallback.
    /// </summary>
    private static int ParseInt(string? value, int fallback)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;

    /// <summary>
    /// Invalid or missing text yields null rather than a default time.
    /// </summary>
    private static DateTimeOffset? ParseDateTimeOffset(string? value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;

    private static string? NormalizeOptionalString(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? NormalizeOptionalPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        try
        {
            return Path.GetFullPath(value.Trim());
        }
        // Pfade können durch externe Bearbeitung/Portabilität syntaktisch ungültig sein.
        // Der gespeicherte Wert bleibt dann unverändert erhalten.
        // Unerwartete Fehler werden protokolliert.
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            AppLog.Debug("Stored optional path could not be normalized and will be kept as-is: " + ex.Message);
            return value.Trim();
        }
        catch (Exception ex)
        {
            AppLog.Error("Unexpected failure while normalizing a stored optional path.", ex);
            return value.Trim();
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in file names on the current platform with '_', then
    /// trims. An empty result, for example from a tenant path that ends in a separator, becomes
    /// 'Mandant'.
    /// </summary>
    private static string SafeDirectoryName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "Mandant" : cleaned;
    }
}
