/*
 * Validates, hashes and packages PDF, JPEG and PNG files as financial-entry attachments, and
 * writes stored attachments back to temporary files after checking their integrity.
 * PrepareFileContent is the shared path: it runs ValidateFilePath, reads the whole file, records
 * its uppercase SHA-256 hex and MIME type, and marks the bytes as stored unencoded.
 * MaterializeVerified works in reverse: it loads the stored content, decodes it, recomputes the
 * hash, and writes it under a collision-free name in the temporary attachments folder. Each call
 * to MaterializeVerified also deletes temporary files older than two days.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services;

public sealed class AttachmentService
{
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes; error messages divide it back down and report 20.
    /// </summary>
    public const long MaxAttachmentBytes = 20 * 1024 * 1024;

    private readonly IFinancialRepository _repository;

    public AttachmentService(IFinancialRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// The file is validated and fully read before the repository is called, so an invalid file
    /// throws without anything being stored; the returned id is whatever AddAttachment returns.
    /// </summary>
    public int AddFile(int financialEntryId, string path)
    {
        return _repository.AddAttachment(financialEntryId, PrepareFile(path));
    }

    public FinancialAttachmentContent PrepareFile(string path)
    {
        return PrepareFileContent(path);
    }

    public void ValidateFile(string path)
    {
        ValidateFilePath(path);
    }

    /// <summary>
    /// Streams the file instead of loading it, and yields the same uppercase hex format as
    /// PrepareFileContent, so the result can be passed to FindDuplicateBySha256.
    /// </summary>
    public string ComputeSha256(string path)
    {
        ValidateFilePath(path);
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public FinancialAttachmentDuplicate FindDuplicateBySha256(string sha256)
    {
        return _repository.FindAttachmentDuplicateBySha256(sha256);
    }

    /// <summary>
    /// Rules run in order (existence, size above zero and at most the limit, extension), and the
    /// first failing rule picks the exception; the extension is lowered first, so "Scan.PDF" passes
    /// while "notes.txt" fails.
    /// </summary>
    internal static void ValidateFilePath(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException(AppText.T("ErrorFinancialAttachmentFileNotFound"), path);
        var info = new FileInfo(path);
        if (info.Length <= 0)
            throw new InvalidOperationException(AppText.T("ErrorFinancialAttachmentEmpty"));
        if (info.Length > MaxAttachmentBytes)
            throw new InvalidOperationException(AppText.Format("ErrorFinancialAttachmentTooLarge", MaxAttachmentBytes / 1024 / 1024));
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".pdf" or ".jpg" or ".jpeg" or ".png"))
            throw new InvalidOperationException(AppText.T("ErrorFinancialAttachmentType"));
    }

    internal static FinancialAttachmentContent PrepareFileContent(string path)
    {
        ValidateFilePath(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var source = File.ReadAllBytes(path);
        // The size is checked again on the bytes actually read, because the file can change
        // between ValidateFilePath and ReadAllBytes.
        if (source.Length <= 0)
            throw new InvalidOperationException(AppText.T("ErrorFinancialAttachmentEmpty"));
        if (source.Length > MaxAttachmentBytes)
            throw new InvalidOperationException(AppText.Format("ErrorFinancialAttachmentTooLarge", MaxAttachmentBytes / 1024 / 1024));
        // The hash covers exactly the bytes stored, which lets MaterializeVerified recompute and
        // compare it after decoding.
        var sha256 = Convert.ToHexString(SHA256.HashData(source));
        return new FinancialAttachmentContent
        {
            Info = new FinancialAttachmentInfo
            {
                OriginalFileName = Path.GetFileName(path),
                MimeType = MimeType(extension),
                OriginalSize = source.Length,
                StoredSize = source.Length,
                Sha256 = sha256,
                StorageEncoding = AttachmentStorageEncoding.None
            },
            Content = source
        };
    }

    public System.Collections.Generic.IReadOnlyList<FinancialAttachmentContent> PrepareFiles(System.Collections.Generic.IEnumerable<string> paths)
    {
        // ToList prepares every path at once; the first invalid path throws, and no results from
        // earlier paths are returned.
        return paths.Select(PrepareFile).ToList();
    }

    public System.Collections.Generic.IReadOnlyList<FinancialAttachmentInfo> GetAttachments(int financialEntryId)
    {
        return _repository.GetAttachments(financialEntryId, false);
    }

    public void Remove(int attachmentId, string reason)
    {
        _repository.RemoveAttachment(attachmentId, reason);
    }

    /// <summary>
    /// Returns the path of a fresh temporary copy of the attachment, throwing if it is missing,
    /// removed, fails the hash check, or has an unknown MIME type.
    /// </summary>
    public string MaterializeVerified(int attachmentId)
    {
        var attachment = _repository.GetAttachmentContent(attachmentId)
            ?? throw new InvalidOperationException(AppText.T("ErrorFinancialAttachmentNotFound"));
        if (attachment.Info.IsRemoved)
            throw new InvalidOperationException(AppText.T("ErrorFinancialAttachmentRemoved"));
        // Decoding comes first because the stored hash was taken over the unencoded bytes.
        var content = Decode(attachment.Content, attachment.Info.StorageEncoding);
        var actualHash = Convert.ToHexString(SHA256.HashData(content));
        // Convert.ToHexString emits uppercase; the ignore-case comparison also accepts a hash
        // stored in lowercase.
        if (!string.Equals(actualHash, attachment.Info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(AppText.T("ErrorFinancialAttachmentIntegrity"));
        // The extension comes from the MIME type, not the stored name; for example "invoice.exe"
        // with image/png becomes "invoice.png", and application/octet-stream yields null and
        // throws.
        var extension = ExtensionForMimeType(attachment.Info.MimeType)
            ?? throw new InvalidDataException(AppText.T("ErrorFinancialAttachmentType"));
        Directory.CreateDirectory(AppDataPaths.TempAttachmentsDirectory);
        // A file returned by an earlier call is deleted by a later call once its last write is
        // more than two days old.
        CleanupOldTemporaryFiles(TimeSpan.FromDays(2));
        var fileName = Path.GetFileNameWithoutExtension(SanitizeFileName(attachment.Info.OriginalFileName)) + extension;
        // The id and a new GUID prefix keep each name unique, for example "42_<32 hex
        // digits>_invoice.png", so repeated calls do not overwrite one another.
        var tempPath = Path.Combine(
            AppDataPaths.TempAttachmentsDirectory,
            $"{attachmentId}_{Guid.NewGuid():N}_{fileName}");
        File.WriteAllBytes(tempPath, content);
        return tempPath;
    }

    /// <summary>
    /// None returns the same array instance; Brotli decompresses into a new array; any other
    /// encoding throws InvalidDataException.
    /// </summary>
    public static byte[] Decode(byte[] content, AttachmentStorageEncoding encoding)
    {
        if (encoding == AttachmentStorageEncoding.None)
            return content;
        if (encoding != AttachmentStorageEncoding.Brotli)
            throw new InvalidDataException(AppText.T("ErrorFinancialAttachmentEncoding"));
        using var input = new MemoryStream(content, false);
        using var brotli = new BrotliStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        brotli.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Inner catches skip one locked or protected file and keep deleting the rest, while outer
    /// catches cover folder enumeration; both levels end with catch Exception, so cleanup never
    /// throws into MaterializeVerified.
    /// </summary>
    private static void CleanupOldTemporaryFiles(TimeSpan maxAge)
    {
        try
        {
            if (!Directory.Exists(AppDataPaths.TempAttachmentsDirectory))
                return;
            var minimumUtc = DateTime.UtcNow - maxAge;
            foreach (var file in Directory.EnumerateFiles(AppDataPaths.TempAttachmentsDirectory))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < minimumUtc)
                        File.Delete(file);
                }
                catch (IOException ex)
                {
                    AppLog.Debug("Temporary attachment cleanup skipped a file. Reason=" + ex.GetType().Name);
                }
                catch (UnauthorizedAccessException ex)
                {
                    AppLog.Debug("Temporary attachment cleanup skipped a file. Reason=" + ex.GetType().Name);
                }
                catch (Exception ex)
                {
                    AppLog.Error("Unexpected failure while deleting a temporary financial attachment.", ex);
                }
            }
        }
        catch (IOException ex)
        {
            AppLog.Debug("Temporary attachment cleanup could not enumerate the folder. Reason=" + ex.GetType().Name);
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLog.Debug("Temporary attachment cleanup could not enumerate the folder. Reason=" + ex.GetType().Name);
        }
        catch (Exception ex)
        {
            AppLog.Error("Unexpected failure while cleaning the temporary financial attachment folder.", ex);
        }
    }

    private static string MimeType(string extension)
    {
        // The fallback is only reached by extensions that ValidateFilePath rejects.
        return extension switch
        {
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            _ => "application/octet-stream"
        };
    }

    private static string? ExtensionForMimeType(string? mimeType)
    {
        return mimeType?.Trim().ToLowerInvariant() switch
        {
            "application/pdf" => ".pdf",
            "image/jpeg" => ".jpg",
            "image/png" => ".png",
            _ => null
        };
    }

    private static string SanitizeFileName(string name)
    {
        // Blank names get a fixed fallback; GetFileName removes directory parts, so
        // "C:\scans\a.pdf" becomes "a.pdf", and any remaining invalid characters become
        // underscores.
        name = string.IsNullOrWhiteSpace(name) ? "Beleg.bin" : Path.GetFileName(name);
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return name;
    }
}
