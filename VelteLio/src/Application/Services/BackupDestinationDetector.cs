/*
 * Collects existing folders of locally installed cloud-sync clients as backup destination
 * candidates. Three detectors fill one shared list, in a fixed order: OneDrive from environment
 * variables and the registry, Dropbox from its info.json files, and pCloud from drive labels plus
 * a folder in the user profile. Every path passes through Add, which expands, normalizes and keeps
 * only existing directories. Detection failures are logged and skipped instead of thrown, so a
 * single broken source only loses its own candidates. Detect then removes duplicate folders and
 * sorts by provider name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace VelteLio.Application.Services;

/// <summary>
/// Detects common, well-known backup destinations.
/// </summary>
public sealed class BackupDestinationDetector
{
    public IReadOnlyList<BackupDestinationCandidate> Detect()
    {
        var results = new List<BackupDestinationCandidate>();
        DetectOneDrive(results);
        DetectDropbox(results);
        DetectPCloud(results);

        return results
            .Where(x => Directory.Exists(x.Path))
            .GroupBy(x => Path.GetFullPath(x.Path).TrimEnd(Path.DirectorySeparatorChar), StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderBy(x => x.ProviderName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Environment variables are read first, and unset ones arrive as null, which Add ignores. The
    /// registry is read afterwards, so a registry failure still keeps the candidates found from the
    /// environment.
    /// </summary>
    private static void DetectOneDrive(ICollection<BackupDestinationCandidate> results)
    {
        foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            var path = Environment.GetEnvironmentVariable(variable);
            Add(results, "OneDrive", path);
        }

        try
        {
            // Each account subkey's UserFolder value is read. A missing Accounts key just ends the
            // registry part.
            using var accounts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            if (accounts is null)
                return;
            foreach (var name in accounts.GetSubKeyNames())
            {
                using var account = accounts.OpenSubKey(name);
                var path = account?.GetValue("UserFolder") as string;
                Add(results, "OneDrive", path);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLog.Debug("OneDrive backup destination detection skipped: " + ex.Message);
        }
        catch (System.Security.SecurityException ex)
        {
            AppLog.Debug("OneDrive backup destination detection skipped: " + ex.Message);
        }
        catch (IOException ex)
        {
            AppLog.Debug("OneDrive backup destination detection skipped: " + ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error("Unexpected OneDrive backup destination detection failure.", ex);
        }
    }

    private static void DetectDropbox(ICollection<BackupDestinationCandidate> results)
    {
        // Each info.json file has its own try block, so a malformed local file does not stop the
        // roaming one from being read.
        foreach (var path in DropboxInfoPaths())
        {
            if (!File.Exists(path))
                continue;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var account in document.RootElement.EnumerateObject())
                {
                    // Each top-level property is treated as an account. Entries that are not
                    // objects or have no "path" are skipped.
                    if (account.Value.ValueKind != JsonValueKind.Object)
                        continue;
                    if (!account.Value.TryGetProperty("path", out var pathElement))
                        continue;
                    var folder = pathElement.GetString();
                    // Only an account named "business" (any case) becomes "Dropbox Business";
                    // every other name is reported as "Dropbox".
                    var providerName = account.Name.Equals("business", StringComparison.OrdinalIgnoreCase)
                        ? "Dropbox Business"
                        : "Dropbox";
                    Add(results, providerName, folder);
                }
            }
            catch (JsonException ex)
            {
                AppLog.Debug($"Dropbox backup destination detection skipped for '{path}': {ex.Message}");
            }
            catch (IOException ex)
            {
                AppLog.Debug($"Dropbox backup destination detection skipped for '{path}': {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                AppLog.Debug($"Dropbox backup destination detection skipped for '{path}': {ex.Message}");
            }
            catch (Exception ex)
            {
                AppLog.Error("Unexpected Dropbox backup destination detection failure.", ex);
            }
        }
    }

    private static IEnumerable<string> DropboxInfoPaths()
    {
        // Both locations are yielded when their folder paths are not blank; whether the files
        // exist is checked by DetectDropbox.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
            yield return Path.Combine(localAppData, "Dropbox", "info.json");
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrWhiteSpace(roamingAppData))
            yield return Path.Combine(roamingAppData, "Dropbox", "info.json");
    }

    /// <summary>
    /// Any ready drive whose volume label contains "pCloud" (any case) adds its root. The per-drive
    /// try lets one unreadable drive be skipped while the scan continues.
    /// </summary>
    private static void DetectPCloud(ICollection<BackupDestinationCandidate> results)
    {
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady)
                        continue;
                    if (drive.VolumeLabel.Contains("pCloud", StringComparison.OrdinalIgnoreCase))
                        Add(results, "pCloud", drive.RootDirectory.FullName);
                }
                catch (IOException ex)
                {
                    AppLog.Debug($"pCloud drive candidate skipped while enumerating drives: {ex.Message}");
                }
                catch (UnauthorizedAccessException ex)
                {
                    AppLog.Debug($"pCloud drive candidate skipped while enumerating drives: {ex.Message}");
                }
                catch (Exception ex)
                {
                    AppLog.Error("Unexpected failure while checking a drive for pCloud.", ex);
                }
            }
        }
        catch (IOException ex)
        {
            AppLog.Debug($"pCloud drive detection skipped: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLog.Debug($"pCloud drive detection skipped: {ex.Message}");
        }
        catch (System.Security.SecurityException ex)
        {
            AppLog.Debug($"pCloud drive detection skipped: {ex.Message}");
        }
        catch (Exception ex)
        {
            AppLog.Error("Unexpected pCloud drive detection failure.", ex);
        }

        // This fallback runs after the drive scan even when the scan failed, and Add drops it if
        // the folder does not exist.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home))
            Add(results, "pCloud", Path.Combine(home, "pCloud Drive"));
    }

    /// <summary>
    /// Blank paths are ignored, and invalid or missing paths are logged or dropped instead of
    /// thrown, so callers can pass raw environment, registry or JSON values.
    /// </summary>
    private static void Add(ICollection<BackupDestinationCandidate> results, string providerName, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            // Trimming and expanding come first, so " %USERPROFILE%\Dropbox " resolves to the
            // absolute folder under the current user's profile before the existence check.
            var expanded = Environment.ExpandEnvironmentVariables(path.Trim());
            var normalized = Path.GetFullPath(expanded);
            if (!Directory.Exists(normalized))
                return;
            results.Add(new BackupDestinationCandidate(providerName, normalized));
        }
        catch (ArgumentException ex)
        {
            AppLog.Debug($"Backup destination candidate skipped because its path is invalid: {ex.Message}");
        }
        catch (NotSupportedException ex)
        {
            AppLog.Debug($"Backup destination candidate skipped because its path is invalid: {ex.Message}");
        }
        catch (PathTooLongException ex)
        {
            AppLog.Debug($"Backup destination candidate skipped because its path is invalid: {ex.Message}");
        }
        catch (Exception ex)
        {
            AppLog.Error("Unexpected failure while normalizing a backup destination candidate.", ex);
        }
    }
}
