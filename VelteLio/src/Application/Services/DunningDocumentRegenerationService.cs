/*
 * Rebuilds a dunning PDF from its saved source snapshot and writes it into a chosen folder.
 * Regenerate loads the document record, refuses documents flagged as not regenerable and checks
 * the stored file name. It then renders to a temporary file, hashes it with SHA-256 and compares
 * that hash with the recorded one. Finally it moves the file into place, records the new location,
 * and writes an audit entry and a log line. The temporary file is removed whatever the outcome,
 * and audit failures are logged rather than thrown.
 */
using System.Security.Cryptography;
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services;

public sealed class DunningDocumentRegenerationService
{
    private readonly DunningRepository _dunning;
    private readonly DunningPdfService _pdf;
    private readonly IAuditLogRepository _audit;

    public DunningDocumentRegenerationService(
        DunningRepository dunning,
        DunningPdfService pdf,
        IAuditLogRepository audit)
    {
        _dunning = dunning;
        _pdf = pdf;
        _audit = audit;
    }

    public DunningRegenerationResult Regenerate(
        int documentId,
        string outputDirectory,
        bool overwrite)
    {
        var document = _dunning.GetDocumentById(documentId)
            ?? throw new InvalidOperationException(AppText.T("ErrorDunningDocumentNotFound"));
        if (!document.CanRegenerate)
        {
            throw new InvalidOperationException(
                AppText.T("DunningRegenerateLegacyUnavailable"));
        }

        var snapshot = _dunning.GetSourceSnapshot(documentId);
        // Relative paths resolve against the current working directory, and the folder is created
        // if it is missing.
        outputDirectory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(outputDirectory);

        var storedFileName = snapshot.PdfFileName;
        var safeFileName = Path.GetFileName(storedFileName);
        // The stored name must be a bare file name. Any directory part makes GetFileName return
        // something different and the call fails, which keeps the output inside outputDirectory.
        if (string.IsNullOrWhiteSpace(safeFileName)
            || !string.Equals(safeFileName, storedFileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(AppText.T("ErrorDunningStoredFileNameInvalid"));
        }

        var targetPath = Path.Combine(outputDirectory, safeFileName);
        // This check runs before rendering. The final Move also receives overwrite, so without it
        // a file that appears in the meantime still makes Move throw.
        if (File.Exists(targetPath) && !overwrite)
        {
            throw new IOException(AppText.Format("ErrorDunningTargetFileExists", targetPath));
        }

        // The temporary file sits in the same folder under a dotted name with a random GUID. The
        // later move therefore stays on one volume, and concurrent runs get distinct names.
        var temporaryPath = Path.Combine(outputDirectory, $".{safeFileName}.{Guid.NewGuid():N}.regenerate.tmp");
        try
        {
            _pdf.Generate(snapshot, temporaryPath);
            var regeneratedHash = Convert.ToHexString(
                SHA256.HashData(File.ReadAllBytes(temporaryPath)));
            // hashMatches is null when no hash was recorded. Otherwise it is a case-insensitive
            // comparison with the uppercase hex that ToHexString produces.
            bool? hashMatches = string.IsNullOrWhiteSpace(document.PdfHash)
                ? null
                : string.Equals(document.PdfHash, regeneratedHash, StringComparison.OrdinalIgnoreCase);

            // The move happens after hashing whether or not the hashes match, and the mismatch is
            // only reported in the result.
            File.Move(temporaryPath, targetPath, overwrite);
            // The location is updated only after the move succeeds, so a failed move leaves the
            // record unchanged.
            _dunning.UpdatePdfLocation(documentId, outputDirectory, safeFileName);
            TryAudit(
                documentId,
                $"File={safeFileName}; OriginalHash={document.PdfHash}; " +
                $"RegeneratedHash={regeneratedHash}; HashMatch={hashMatches}");
            AppLog.Info(
                $"Dunning PDF regenerated from immutable snapshot. DocumentId={documentId}, " +
                $"File={safeFileName}, HashMatch={hashMatches}");

            return new DunningRegenerationResult(
                targetPath,
                document.PdfHash,
                regeneratedHash,
                hashMatches);
        }
        finally
        {
            // This also runs on success, when the move has already taken the temporary file away.
            // A delete failure is only logged, so it does not replace an exception already in
            // flight.
            if (File.Exists(temporaryPath))
            {
                try { File.Delete(temporaryPath); }
                catch (Exception ex) { AppLog.Error("Could not delete temporary regenerated dunning PDF.", ex); }
            }
        }
    }

    private void TryAudit(int documentId, string details)
    {
        // Audit errors are swallowed so that a written PDF and an updated location are not
        // reported as a failure.
        try { _audit.Add("DunningDocument", documentId, "Regenerated", details); }
        catch (Exception ex) { AppLog.Error("Could not write dunning regeneration audit entry.", ex); }
    }
}
