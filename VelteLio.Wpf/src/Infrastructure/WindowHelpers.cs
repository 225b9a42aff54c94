/*
 * Gathers the dialog, message box, shell-launch and number-parsing helpers that window code calls.
 * Message boxes go through ThemeMessageBox with a default title. When UiTestRuntime is enabled,
 * the file and folder pickers return paths supplied by the test runtime instead of showing
 * dialogs, and OpenFile does nothing. The two parse helpers throw InvalidOperationException with a
 * localized message naming the field, so callers can surface the error through Error.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using VelteLio.Application.Services;
using VelteLio.Wpf.Infrastructure;

namespace VelteLio.Wpf.Infrastructure;

internal static class WindowHelpers
{
    /// <summary>
    /// Returns true only for Yes; No or closing the box yields false.
    /// </summary>
    public static bool Confirm(System.Windows.Window owner, string message, string title = "QR Faktura")
    {
        return ThemeMessageBox.Show(
            owner,
            message,
            title,
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
    }

    public static void Error(System.Windows.Window owner, Exception ex, string title = "QR Faktura")
    {
        try
        {
            AppLog.Error(ex);
        }
        catch
        {
            // Logging must never break the error dialog path.
        }

        // The text shown comes from UserFacingErrorMessage for the exception rather than from its
        // raw message, and it is shown even when logging failed.
        ThemeMessageBox.Show(owner, UserFacingErrorMessage.For(ex), title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }

    public static void Info(System.Windows.Window owner, string message, string title = "QR Faktura")
    {
        ThemeMessageBox.Show(owner, message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    public static void Warning(System.Windows.Window owner, string message, string title = "QR Faktura")
    {
        ThemeMessageBox.Show(owner, message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    public static string? ChooseOpenFile(System.Windows.Window owner, string filter, string? initialDirectory = null, string? title = null)
    {
        if (UiTestRuntime.IsEnabled)
        {
            return UiTestRuntime.GetSingleInputFile();
        }

        var dialog = new OpenFileDialog { Filter = filter };
        if (!string.IsNullOrWhiteSpace(title))
        {
            dialog.Title = title;
        }

        // The initial directory is applied only if it exists; otherwise the dialog keeps its own
        // default location.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // Returns null when the user cancels.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    public static IReadOnlyList<string> ChooseOpenFiles(System.Windows.Window owner, string filter, string? initialDirectory = null, string? title = null)
    {
        if (UiTestRuntime.IsEnabled)
        {
            return UiTestRuntime.GetInputFiles();
        }

        var dialog = new OpenFileDialog
        {
            Filter = filter,
            Multiselect = true
        };
        if (!string.IsNullOrWhiteSpace(title))
        {
            dialog.Title = title;
        }

        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        // Returns an empty array on cancel, never null.
        return dialog.ShowDialog(owner) == true ? dialog.FileNames : [];
    }

    public static string? ChooseSaveFile(System.Windows.Window owner, string filter, string defaultFileName, string? title = null)
    {
        if (UiTestRuntime.IsEnabled)
        {
            // In test mode the export path is derived from the default file name without any
            // dialog.
            return UiTestRuntime.GetExportFile(defaultFileName);
        }

        // AddExtension appends the selected filter's extension when the user types a name without
        // one.
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = defaultFileName,
            AddExtension = true
        };
        if (!string.IsNullOrWhiteSpace(title))
        {
            dialog.Title = title;
        }

        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    public static string? ChooseFolder(System.Windows.Window owner, string title)
    {
        if (UiTestRuntime.IsEnabled)
        {
            return UiTestRuntime.GetExportDirectory();
        }

        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };

        // Returns null when the user cancels.
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    public static void OpenFile(string path)
    {
        if (UiTestRuntime.IsEnabled)
        {
            return;
        }

        // Shell execution opens the path with its associated application rather than running it as
        // an executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public static decimal ParseDecimal(string? value, string fieldName)
    {
        // Parsing follows SwissNumberParser with the current UI culture; any input it rejects
        // raises the localized InvalidNumber error.
        if (SwissNumberParser.TryParse(value, UiText.Culture, out var number))
        {
            return number;
        }

        throw new InvalidOperationException(AppText.Format("InvalidNumber", fieldName));
    }

    public static int ParseInt(string? value, string fieldName)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no separators,
        // so " -12 " parses to -12 while "1,000" throws.
        if (int.TryParse(value, NumberStyles.Integer, UiText.Culture, out var number))
        {
            return number;
        }

        throw new InvalidOperationException(AppText.Format("InvalidInteger", fieldName));
    }
}
