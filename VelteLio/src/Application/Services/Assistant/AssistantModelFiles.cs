using System.Security.Cryptography;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// File name of a model artefact with the exact size and SHA-256 (hex) the installed file must have.
/// </summary>
internal sealed record AssistantModelSpecification(string FileName, long ExpectedBytes, string ExpectedSha256);

/// <summary>
/// Where the assistant's model files live; the assistant counts as active while both are present.
/// </summary>
internal static class AssistantModelFiles
{
    internal static string ModelDirectory => Path.Combine(AppDataPaths.RootDirectory, "Models");

    internal static string LargeChatModelPath => Path.Combine(ModelDirectory, AssistantModelIntegrity.LargeChatModel.FileName);

    internal static string EmbeddingModelPath => Path.Combine(ModelDirectory, AssistantModelIntegrity.EmbeddingModel.FileName);

    internal static bool AreInstalled => File.Exists(LargeChatModelPath) && File.Exists(EmbeddingModelPath);

    internal static void ThrowIfInactive()
    {
        if (!AreInstalled)
            throw AssistantLoadException.MissingModels("Local AI Assistant model files are not installed in " + ModelDirectory + ".");
    }

    /// <summary>
    /// Removes every other GGUF file in the model folder: the chat models of earlier layouts that
    /// the L-only layout no longer loads.
    /// </summary>
    internal static void DeleteObsoleteSmallModels()
    {
        if (!Directory.Exists(ModelDirectory))
            return;
        foreach (var path in Directory.EnumerateFiles(ModelDirectory, "*.gguf"))
        {
            if (string.Equals(path, LargeChatModelPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, EmbeddingModelPath, StringComparison.OrdinalIgnoreCase))
                continue;
            File.Delete(path);
            AppLog.Info("Deleted obsolete Local AI Assistant model " + Path.GetFileName(path) + ".");
        }
    }

    internal static void DeleteInstalledModels()
    {
        File.Delete(LargeChatModelPath);
        File.Delete(EmbeddingModelPath);
        DeleteObsoleteSmallModels();
    }
}

/// <summary>
/// Checks installed model files against their specifications before they are loaded.
/// </summary>
internal static class AssistantModelIntegrity
{
    // The size and SHA-256 of the published files are not recorded in this code base; until they
    // are entered here, the check refuses every file, as it would a wrong one.
    internal static AssistantModelSpecification LargeChatModel { get; } = new("LLM-4B.gguf", 0, string.Empty);

    internal static AssistantModelSpecification EmbeddingModel { get; } = new("Embedding.gguf", 0, string.Empty);

    internal static Task ValidateInstalledModelsAsync(CancellationToken cancellationToken) =>
        ValidateAsync(
            [(AssistantModelFiles.LargeChatModelPath, LargeChatModel), (AssistantModelFiles.EmbeddingModelPath, EmbeddingModel)],
            cancellationToken);

    internal static async Task ValidateAsync(
        IReadOnlyList<(string Path, AssistantModelSpecification Specification)> files,
        CancellationToken cancellationToken)
    {
        foreach (var (path, specification) in files)
        {
            if (!File.Exists(path))
                throw AssistantLoadException.MissingModels("Model file missing: " + path);
            var length = new FileInfo(path).Length;
            if (length != specification.ExpectedBytes)
                throw AssistantLoadException.CorruptModels(
                    $"Model file {path} has {length} bytes; expected {specification.ExpectedBytes}.");

            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            if (!string.Equals(sha256, specification.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                throw AssistantLoadException.CorruptModels(
                    $"Model file {path} has SHA-256 {sha256}; expected {specification.ExpectedSha256}.");
        }
    }
}
