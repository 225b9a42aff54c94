/*
 * Renders a QuestPDF document into memory, writes it to a uniquely named temporary file beside the
 * destination, then moves it over the target instead of writing the target in place.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace VelteLio.Application.Services;

internal static class PdfFileWriter
{
    public static void GeneratePdfAtomically(this IDocument document, string outputPath)
    {
        var pdf = document.GeneratePdf();
        var destination = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(destination);
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");

        try
        {
            File.WriteAllBytes(temporaryPath, pdf);
            File.Move(temporaryPath, destination, overwrite: true);
        }
        finally
        {
            // The file remains only if the write or move failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
