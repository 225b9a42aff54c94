/*
 * Keeps one write-once copy of a generated PDF per document, under the local application data
 * folder in a subfolder per category. Each file is named by a SHA-256 hash of the document's type
 * name and a few identifying properties, which are read by reflection. Capture and CaptureBytes
 * move the PDF in from a temporary file without overwriting, then write a hex SHA-256 sidecar
 * named after the snapshot plus ".sha256". TryRestore and TryReadBytes return false when either
 * file is missing and throw when the stored hash no longer matches. ShouldArchive decides by the
 * document's Status text.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace VelteLio.Application.Services;

/// <summary>
/// Bewahrt die beim ersten Versand tatsächlich erzeugte PDF-Datei revisionssicher auf.
/// Die Snapshots liegen bewusst außerhalb von Vorlagen- und Ausgabeordnern.
/// </summary>
internal static class ImmutablePdfSnapshotStore
{
    /// <summary>
    /// Matching ignores case, and both spellings "Cancelled" and "Canceled" are listed so that
    /// either one qualifies.
    /// </summary>
    private static readonly HashSet<string> ImmutableStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sent", "Accepted", "Rejected", "Expired", "Converted", "InBilling", "FullyBilled",
        "FirstReminder", "SecondReminder", "Collection", "Paid", "Cancelled", "Canceled"
    };

    public static bool ShouldArchive(object document)
    {
        // A document with no public Status property, or with a null value, yields an empty string,
        // which is not in the set, so it is not archived. An enum status matches by its member
        // name.
        var status = document.GetType().GetProperty("Status", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)?.GetValue(document)?.ToString() ?? string.Empty;
        return ImmutableStates.Contains(status);
    }

    public static bool TryRestore(string category, object document, string destinationPath)
    {
        var snapshot = GetSnapshotPath(category, document);
        if (!File.Exists(snapshot))
            return false;

        // A snapshot without its checksum file counts as not restorable rather than as unverified.
        var checksumPath = snapshot + ".sha256";
        if (!File.Exists(checksumPath))
            return false;

        var expected = File.ReadAllText(checksumPath).Trim();
        // The comparison ignores case because Convert.ToHexString produces uppercase, while the
        // sidecar text may be in either case.
        var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(snapshot)));
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Der archivierte PDF-Snapshot ist beschädigt oder wurde verändert.");

        // For a bare file name the directory is empty, so nothing is created and the copy goes
        // relative to the current directory.
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        // Only the destination is overwritten; the archived snapshot itself is never touched here.
        File.Copy(snapshot, destinationPath, overwrite: true);
        return true;
    }

    public static void Capture(string category, object document, string generatedPath)
    {
        if (!File.Exists(generatedPath))
            throw new FileNotFoundException("Das zu archivierende PDF wurde nicht erzeugt.", generatedPath);

        var snapshot = GetSnapshotPath(category, document);
        // An existing snapshot wins without any content comparison, so later PDFs for the same key
        // are ignored.
        if (File.Exists(snapshot))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(snapshot)!);
        // A unique temporary name in the snapshot's own directory keeps concurrent captures from
        // colliding before the final rename.
        var temporaryPath = $"{snapshot}.{Guid.NewGuid():N}.tmp";
        File.Copy(generatedPath, temporaryPath, overwrite: true);
        try
        {
            // Ein vorhandener Snapshot darf niemals überschrieben werden.
            File.Move(temporaryPath, snapshot, overwrite: false);
        }
        catch (IOException) when (File.Exists(snapshot))
        {
            File.Delete(temporaryPath);
            return;
        }

        // The hash is taken from the file as it now lies on disk.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(snapshot)));
        File.WriteAllText(snapshot + ".sha256", hash, Encoding.ASCII);
    }

    public static bool TryReadBytes(string category, object document, out byte[] bytes)
    {
        var snapshot = GetSnapshotPath(category, document);
        // The out value is set before the checks so it is defined when false is returned.
        bytes = Array.Empty<byte>();
        if (!File.Exists(snapshot) || !File.Exists(snapshot + ".sha256")) return false;
        bytes = File.ReadAllBytes(snapshot);
        var expected = File.ReadAllText(snapshot + ".sha256").Trim();
        var actual = Convert.ToHexString(SHA256.HashData(bytes));
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Der archivierte PDF-Snapshot ist beschädigt oder wurde verändert.");
        return true;
    }

    public static void CaptureBytes(string category, object document, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var snapshot = GetSnapshotPath(category, document);
        if (File.Exists(snapshot)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(snapshot)!);
        var temporaryPath = $"{snapshot}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temporaryPath, bytes);
        try { File.Move(temporaryPath, snapshot, overwrite: false); }
        catch (IOException) when (File.Exists(snapshot)) { File.Delete(temporaryPath); return; }
        // The hash comes from the in-memory array, without rereading the file.
        File.WriteAllText(snapshot + ".sha256", Convert.ToHexString(SHA256.HashData(bytes)), Encoding.ASCII);
    }

    private static string GetSnapshotPath(string category, object document)
    {
        // Each category gets its own root, so the same document key can exist once per category.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelteLio", "ImmutableDocumentSnapshots", category);
        return Path.Combine(root, BuildKey(document) + ".pdf");
    }

    private static string BuildKey(object document)
    {
        var type = document.GetType();
        var parts = new List<string> { type.FullName ?? type.Name };
        // Only properties that exist and are non-null are included, in this fixed order. Example:
        // a VelteLio.Domain.Invoice with Id 7 and InvoiceNumber "R-1" gives
        // "VelteLio.Domain.Invoice|Id=7|InvoiceNumber=R-1".
        foreach (var propertyName in new[] { "TenantId", "MandantId", "CompanyId", "Id", "InvoiceNumber", "QuoteNumber", "Number" })
        {
            var value = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)?.GetValue(document);
            if (value is not null)
                parts.Add(propertyName + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        var raw = string.Join("|", parts);
        // Hashing turns any key text into a fixed 64-character hex file name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
