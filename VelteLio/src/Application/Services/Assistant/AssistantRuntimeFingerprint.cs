/*
 * Builds a SHA-256 hex string that changes whenever the host description, process architecture,
 * processor count, GPU assessment, model files or native runtime libraries change. All parts are
 * appended to one pipe-separated string before hashing. Files contribute their path, size and
 * last-write time rather than their contents. AssistantRuntimeService uses this value to remember
 * an unsupported-hardware result for as long as none of these inputs change.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VelteLio.Application.Services.Assistant;

internal static class AssistantRuntimeFingerprint
{
    internal static string Create(string baseDirectory)
    {
        var gpu = AssistantGpuAssessment.Evaluate(AssistantModelFiles.ModelDirectory);
        var value = new StringBuilder()
            .Append(RuntimeInformation.OSDescription)
            .Append('|')
            .Append(RuntimeInformation.ProcessArchitecture)
            .Append('|')
            .Append(Environment.ProcessorCount)
            .Append('|')
            .Append(gpu.AdapterName)
            .Append('|')
            .Append(gpu.DedicatedVideoMemoryBytes)
            .Append('|')
            .Append(gpu.VulkanLoaderAvailable)
            .Append('|');

        AppendFile(value, AssistantModelFiles.LargeChatModelPath);
        AppendFile(value, AssistantModelFiles.EmbeddingModelPath);
        var nativeRoot = Path.Combine(baseDirectory, "runtimes", "win-x64", "native");
        if (Directory.Exists(nativeRoot))
        {
            // Sorting makes the order of the native libraries, and so the hash, independent of how
            // the file system enumerates them.
            foreach (var path in Directory
                .EnumerateFiles(nativeRoot, "llama.dll", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                AppendFile(value, path);
            }
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToString())));
    }

    private static void AppendFile(StringBuilder builder, string path)
    {
        try
        {
            // A missing file records length -1 and time 0, so its later appearance changes the
            // fingerprint.
            var info = new FileInfo(path);
            builder.Append(path)
                .Append(':')
                .Append(info.Exists ? info.Length : -1)
                .Append(':')
                .Append(info.Exists ? info.LastWriteTimeUtc.Ticks : 0L)
                .Append('|');
        }
        catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            // Access failures classed as recoverable write a marker instead of aborting the whole
            // fingerprint.
            builder.Append(path).Append(":unavailable|");
        }
    }
}
