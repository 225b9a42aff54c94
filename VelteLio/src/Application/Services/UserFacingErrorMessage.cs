using Microsoft.Data.Sqlite;
using System.IO;
using System.Text.RegularExpressions;

namespace VelteLio.Application.Services;

/// <summary>
/// Converts implementation-specific exceptions into compact, actionable user messages.
/// </summary>
public static class UserFacingErrorMessage
{
    /// <summary>
    /// Matches a drive path like "C:\" or the start of a UNC path, so messages containing either
    /// are replaced by generic text.
    /// </summary>
    private static readonly Regex LocalPath = new(
        @"[A-Za-z]:\\|\\\\[^\\\s]",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// HRESULTs for ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION; the unchecked cast keeps
    /// their signed integer form.
    /// </summary>
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>
    /// Returns a concise user-facing explanation while technical details remain in the log.
    /// </summary>
    public static string For(Exception exception) => exception switch
    {
        UnauthorizedAccessException => AppText.T("ErrorFileAccessDenied"),
        SqliteException sqliteException => sqliteException.SqliteErrorCode switch
        {
            5 or 6 => AppText.T("ErrorDatabaseBusy"),
            8 => AppText.T("ErrorDatabaseReadOnly"),
            _ => AppText.T("ErrorUnexpectedSeeLog")
        },
        IOException ioException when ioException.HResult is SharingViolation or LockViolation
            => AppText.T("ErrorFileInUse"),
        // Avoid exposing implementation details such as local file paths that may contain customer names.
        IOException ioException when !HidesTechnicalDetails(ioException.Message)
            => ioException.Message,
        IOException => AppText.T("ErrorFileOperationFailed"),
        InvalidOperationException or ArgumentException or InvalidDataException when !HidesTechnicalDetails(exception.Message)
            => exception.Message,
        _ => AppText.T("ErrorUnexpectedSeeLog")
    };

    private static bool HidesTechnicalDetails(string message)
        => string.IsNullOrWhiteSpace(message) || LocalPath.IsMatch(message);
}
