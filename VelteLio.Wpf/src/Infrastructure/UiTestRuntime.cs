/*
 * Provides the paths and flags that UI-test runs set through environment variables. Every value
 * checks the mode switch first. Outside test mode, the path properties give null, the flags give
 * false and the input list is empty. The export getters throw instead. Inside test mode, a missing
 * path variable throws, and directory paths are created on first read, so callers can rely on them
 * existing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelteLio.Wpf.Infrastructure;

/// <summary>
/// Reads UI-test settings from environment variables; every setting is inert unless
/// VELTELIO_UI_TEST is exactly "1".
/// </summary>
internal static class UiTestRuntime
{
    private const string ModeEnvironmentVariable = "VELTELIO_UI_TEST";
    private const string TenantPathEnvironmentVariable = "VELTELIO_UI_TEST_TENANT_PATH";
    private const string InputRootEnvironmentVariable = "VELTELIO_UI_TEST_INPUT_ROOT";
    private const string ExportRootEnvironmentVariable = "VELTELIO_UI_TEST_EXPORT_ROOT";
    private const string AssistantStubEnvironmentVariable = "VELTELIO_UI_TEST_AI_STUB";
    private const string UnsavedChangesGuardEnvironmentVariable = "VELTELIO_UI_TEST_UNSAVED_GUARD";

    public static bool IsEnabled =>
        string.Equals(
            System.Environment.GetEnvironmentVariable(ModeEnvironmentVariable),
            "1",
            System.StringComparison.Ordinal);

    /// <summary>
    /// This is a file path, so it is made absolute but no directory is created for it.
    /// </summary>
    public static string TenantPath => ReadRequiredPath(TenantPathEnvironmentVariable, filePath: true);

    public static string InputRoot => ReadRequiredPath(InputRootEnvironmentVariable, filePath: false);

    public static string ExportRoot => ReadRequiredPath(ExportRootEnvironmentVariable, filePath: false);

    /// <summary>
    /// In test mode without the variable, the path falls back to a fixed folder under the temp
    /// directory.
    /// </summary>
    public static string? UpdateFeedDirectory => IsEnabled
        ? System.Environment.GetEnvironmentVariable("VELTELIO_UI_TEST_UPDATE_FEED_DIR")
            ?? Path.Combine(Path.GetTempPath(), "veltelio-ui-test-no-update-feed")
        : null;

    public static bool UseAssistantStub =>
        IsEnabled
        && string.Equals(
            System.Environment.GetEnvironmentVariable(AssistantStubEnvironmentVariable),
            "1",
            System.StringComparison.Ordinal);

    public static bool UnsavedChangesGuardEnabled =>
        IsEnabled
        && string.Equals(
            System.Environment.GetEnvironmentVariable(UnsavedChangesGuardEnvironmentVariable),
            "1",
            System.StringComparison.Ordinal);

    /// <summary>
    /// Only top-level files are listed. They are sorted ordinally and case-insensitively, so the
    /// order stays stable across runs.
    /// </summary>
    public static IReadOnlyList<string> GetInputFiles()
    {
        if (!IsEnabled)
        {
            return [];
        }

        var directory = InputRoot;
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException(
                $"The UI-test input directory does not exist: '{directory}'.");
        }

        return Directory
            .EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
            .OrderBy(path => path, System.StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Zero files gives null, for example when test mode is off and the list is empty. Exactly one
    /// file is returned, and two or more throw with the count in the message.
    /// </summary>
    public static string? GetSingleInputFile()
    {
        var files = GetInputFiles();
        return files.Count switch
        {
            0 => null,
            1 => files[0],
            _ => throw new System.InvalidOperationException(
                $"The UI-test input directory must contain exactly one file, but contains {files.Count}."),
        };
    }

    public static string GetExportFile(string defaultFileName)
    {
        if (!IsEnabled)
        {
            throw new System.InvalidOperationException("UI-test export paths are available only in UI-test mode.");
        }

        var directory = ExportRoot;
        Directory.CreateDirectory(directory);

        // Each character that is invalid in a file name becomes '_', so "a:b.csv" becomes
        // "a_b.csv". Path separators are replaced too, which keeps the result inside the export
        // directory.
        var safeName = new string((defaultFileName ?? string.Empty)
            .Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)
            .ToArray());
        // A null, empty or all-whitespace name becomes "export.dat".
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "export.dat";
        }

        return Path.Combine(directory, safeName);
    }

    public static string GetExportDirectory()
    {
        if (!IsEnabled)
        {
            throw new System.InvalidOperationException("UI-test export paths are available only in UI-test mode.");
        }

        var directory = ExportRoot;
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Returns null only when test mode is off. In test mode, a missing or blank value throws.
    /// </summary>
    private static string? ReadRequiredPath(string variableName, bool filePath)
    {
        if (!IsEnabled)
        {
            return null;
        }

        var value = System.Environment.GetEnvironmentVariable(variableName);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new System.InvalidOperationException(
                $"{variableName} must be set when {ModeEnvironmentVariable}=1.");
        }

        // GetFullPath resolves relative values against the current working directory.
        var expanded = Path.GetFullPath(value);
        if (!filePath)
        {
            Directory.CreateDirectory(expanded);
        }

        return expanded;
    }
}
