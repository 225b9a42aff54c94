/*
 * Decides whether local assistant inference can use a GPU and how many model layers to try
 * offloading. Evaluate picks the non-software adapter with the most dedicated VRAM, checks process
 * bitness and the Vulkan loader, and records each shortfall in Reasons. CreateCandidates turns
 * that assessment, the model file size and a block count read from the GGUF header into an ordered
 * list of layer counts, largest first. Recoverable probe errors are logged and become 0, false or
 * an empty list. AssistantGpuBackendState is a separate record whose Cpu factory builds a state
 * with offload off.
 */
using System.Runtime.InteropServices;


namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Conservative readiness decision for optional Local AI Assistant GPU inference.
/// </summary>
internal sealed record AssistantGpuAssessment(
    bool IsSuitable,
    string? AdapterName,
    ulong DedicatedVideoMemoryBytes,
    ulong AvailableVideoMemoryBytes,
    long RequiredVideoMemoryBytes,
    bool VulkanLoaderAvailable,
    IReadOnlyList<string> Reasons)
{
    private const long GiB = 1024L * 1024L * 1024L;
    /// <summary>
    /// Adapters with less than 2 GiB dedicated VRAM are reported unsuitable.
    /// </summary>
    internal const int MinimumDedicatedVramGiB = 2;

    /// <summary>
    /// IsSuitable needs a 64-bit process, the Vulkan loader, at least 2 GiB dedicated VRAM, and
    /// available memory that is unknown (0) or at least 768 MiB. The two full-offload reasons are
    /// recorded but do not block suitability, which leaves partial offload to the layer planner.
    /// </summary>
    internal static AssistantGpuAssessment Evaluate(string modelDirectory)
    {
        // A missing or unreadable file yields 0. For a 3 GiB model the reserve is max(512 MiB,
        // about 307 MiB), so 3.5 GiB is required; for 8 GiB it is 8 GiB plus about 819 MiB.
        var answerModelSize = GetFileLength(Path.Combine(modelDirectory, "LLM-4B.gguf"));
        // Model weights plus a reserve for graph/KV buffers; 4 GiB when the model size is unknown.
        var requiredMemory = answerModelSize <= 0 ? 4L * GiB : answerModelSize + Math.Max(512L * 1024L * 1024L, answerModelSize / 10);
        var reasons = new List<string>();

        if (!Environment.Is64BitProcess)
        {
            reasons.Add("GpuRequires64BitProcess");
        }

        var vulkanLoaderAvailable = HasVulkanLoader();
        if (!vulkanLoaderAvailable)
        {
            reasons.Add("VulkanLoaderMissing");
        }

        // Skips software adapters and those reporting no dedicated memory, then takes the largest
        // dedicated VRAM, breaking ties by available VRAM.
        var adapter = DxgiGpuProbe.GetAdapters()
            .Where(adapter => !adapter.IsSoftware && adapter.DedicatedVideoMemoryBytes > 0)
            .OrderByDescending(adapter => adapter.DedicatedVideoMemoryBytes)
            .ThenByDescending(adapter => adapter.AvailableVideoMemoryBytes)
            .FirstOrDefault();

        if (adapter is null)
        {
            reasons.Add("NoDedicatedGpu");
            // With no adapter, sizes are reported as 0 and no further checks run.
            return new AssistantGpuAssessment(false, null, 0, 0, requiredMemory, vulkanLoaderAvailable, reasons);
        }

        // Hard product minimum: reject dGPUs with too little dedicated VRAM before they reach model/KV offload.
        var minimumDedicatedVram = (ulong)(MinimumDedicatedVramGiB * GiB);
        if (adapter.DedicatedVideoMemoryBytes < minimumDedicatedVram)
        {
            reasons.Add("DedicatedVramTooLowForUsefulOffload");
        }

        var minimumCurrentVram = 768UL * 1024UL * 1024UL;
        // Available memory of 0 is treated as unknown rather than as too low.
        if (adapter.AvailableVideoMemoryBytes > 0 && adapter.AvailableVideoMemoryBytes < minimumCurrentVram)
        {
            reasons.Add("AvailableVramTooLowForUsefulOffload");
        }

        // Math.Max keeps the cast to ulong from wrapping a negative value.
        if (adapter.DedicatedVideoMemoryBytes < (ulong)Math.Max(0, requiredMemory))
        {
            reasons.Add("FullOffloadDoesNotFitDedicatedVram");
        }

        if (adapter.AvailableVideoMemoryBytes > 0
            && adapter.AvailableVideoMemoryBytes < (ulong)Math.Max(0, requiredMemory))
        {
            reasons.Add("FullOffloadDoesNotFitCurrentVramBudget");
        }

        return new AssistantGpuAssessment(
            Environment.Is64BitProcess
            && vulkanLoaderAvailable
            && adapter.DedicatedVideoMemoryBytes >= minimumDedicatedVram
            && (adapter.AvailableVideoMemoryBytes == 0 || adapter.AvailableVideoMemoryBytes >= minimumCurrentVram),
            adapter.Name,
            adapter.DedicatedVideoMemoryBytes,
            adapter.AvailableVideoMemoryBytes,
            requiredMemory,
            vulkanLoaderAvailable,
            reasons);
    }

    /// <summary>
    /// Returns 0 for a missing file or a recoverable failure, which Evaluate turns into the 4 GiB
    /// default.
    /// </summary>
    private static long GetFileLength(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Debug("Local AI Assistant model-size probe failed: " + ex.GetType().Name + ": " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Only checks that the Vulkan loader library can be loaded on Windows, freeing the handle at
    /// once; other platforms always report false.
    /// </summary>
    private static bool HasVulkanLoader()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            if (!NativeLibrary.TryLoad("vulkan-1.dll", out var handle))
            {
                return false;
            }

            NativeLibrary.Free(handle);
            return true;
        }
        catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Debug("Local AI Assistant Vulkan-loader probe failed: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
}

/// <summary>
/// Conservative offload planner. Returns ordered llama.cpp --n-gpu-layers probe candidates.
/// Block count is read from the GGUF metadata; 32 is used when it cannot be read.
/// </summary>
internal static class AssistantGpuLayerPlanner
{
    private const long MiB = 1024L * 1024L;
    private const long GiB = 1024L * 1024L * 1024L;

    /// <summary>
    /// Reads the model size (0 if missing or unreadable) and the GGUF block count, then hands both
    /// to the overload that does the arithmetic.
    /// </summary>
    internal static IReadOnlyList<int> CreateCandidates(AssistantGpuAssessment assessment, string modelPath)
    {
        long modelBytes;
        try
        {
            modelBytes = File.Exists(modelPath) ? new FileInfo(modelPath).Length : 0;
        }
        catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Debug("Local AI Assistant GPU layer planner could not read model size: " + ex.GetType().Name + ": " + ex.Message);
            modelBytes = 0;
        }

        var blockCount = GgufBlockCountProbe.TryRead(modelPath);
        return CreateCandidates(assessment, modelBytes, blockCount);
    }

    /// <summary>
    /// Returns layer counts to try in order, or an empty list when the assessment is unsuitable,
    /// the model size is unknown, no memory is reported, or less than 512 MiB remains after the
    /// reserve.
    /// </summary>
    internal static IReadOnlyList<int> CreateCandidates(AssistantGpuAssessment assessment, long modelBytes, int blockCount)
    {
        if (!assessment.IsSuitable || modelBytes <= 0)
        {
            return [];
        }

        // Values outside 4..512, including the probe's 0 on failure, fall back to 32.
        blockCount = blockCount is >= 4 and <= 512 ? blockCount : 32;
        var dedicated = assessment.DedicatedVideoMemoryBytes;
        // Available memory is capped at dedicated; when it is unknown (0), dedicated is used.
        var available = assessment.AvailableVideoMemoryBytes > 0
            ? Math.Min(assessment.AvailableVideoMemoryBytes, dedicated)
            : dedicated;

        if (available == 0)
        {
            return [];
        }

        // These budgets are intentionally conservative so offload leaves room for graph/KV/compute buffers.
        var desktopReserve = Math.Max(640L * MiB, Math.Min(1536L * MiB, (long)dedicated / 8));
        // The reserve is dedicated/8 held between 640 MiB and 1536 MiB; the min with long.MaxValue
        // keeps the ulong-to-long cast from overflowing. Example: 8 GiB dedicated and 6 GiB
        // available give a 1024 MiB reserve and 5120 MiB usable.
        var usableForOffload = Math.Max(0L, (long)Math.Min(available, long.MaxValue) - desktopReserve);
        if (usableForOffload < 512L * MiB)
        {
            return [];
        }

        var estimatedFullOffload = modelBytes + Math.Max(512L * MiB, modelBytes / 10);
        // Continuing the example with a 4 GiB model: full offload is estimated at 4608 MiB,
        // 5120/4608 clamps to 1.0, so full offload is chosen.
        var fitFraction = Math.Clamp((double)usableForOffload / Math.Max(1L, estimatedFullOffload), 0.0, 1.0);
        var candidates = new List<int>();

        // 999 is above any accepted block count (at most 512), so it asks for every layer.
        if (fitFraction >= 0.97)
        {
            // The whole model fits: request full offload first.
            candidates.Add(999);
        }
        else
        {
            // A partial fit scales down by a further 8%: 4 GiB dedicated and available, a 4 GiB
            // model and 36 blocks give a 640 MiB reserve, 3456/4608 = 0.75, floor(36 × 0.75 ×
            // 0.92) = 24. Under 4 layers, no candidate is added.
            var estimated = (int)Math.Floor(blockCount * fitFraction * 0.92);
            estimated = Math.Clamp(estimated, 1, blockCount);
            if (estimated >= 4)
            {
                candidates.Add(estimated);
            }
        }

        // Appends a lower fallback: 65% of the partial estimate (24 gives 15, never under 4), or
        // 75% of the block count after full offload (36 gives 27). It is skipped when it is not
        // smaller, as with an estimate of 4.
        if (candidates.Count > 0 && candidates[0] != 999)
        {
            var conservative = Math.Max(4, (int)Math.Floor(candidates[0] * 0.65));
            if (conservative < candidates[0])
            {
                candidates.Add(conservative);
            }
        }
        else if (candidates.Count > 0 && candidates[0] == 999)
        {
            var conservative = Math.Max(4, (int)Math.Floor(blockCount * 0.75));
            if (conservative < blockCount)
            {
                candidates.Add(conservative);
            }
        }

        // Drops duplicates and non-positive values while keeping first-seen order.
        return [.. candidates.Distinct().Where(x => x > 0)];
    }

    /// <summary>
    /// Reads GGUF metadata keys ending with .block_count without starting llama-server or materializing tensor data.
    /// Supports typed integer metadata; malformed files fall back to conservative defaults.
    /// </summary>
    private static class GgufBlockCountProbe
    {
        private const uint GgufMagic = 0x46554747; // "GGUF"

        /// <summary>
        /// Returns the first metadata integer whose key ends in .block_count if it lies in 1..512,
        /// else 0. Reading stops there, before tensor data. Bad magic, a version other than 2 or 3,
        /// a missing key, or any recoverable read error (truncated file, oversized string,
        /// unsupported type, overflow) also yields 0.
        /// </summary>
        internal static int TryRead(string path)
        {
            try
            {
                using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: false);

                if (reader.ReadUInt32() != GgufMagic)
                {
                    return 0;
                }

                var version = reader.ReadUInt32();
                if (version is < 2 or > 3)
                {
                    return 0;
                }

                _ = reader.ReadUInt64(); // tensor_count
                var kvCount = reader.ReadUInt64();

                for (ulong i = 0; i < kvCount; i++)
                {
                    var key = ReadString(reader);
                    var type = reader.ReadUInt32();
                    if (key.EndsWith(".block_count", StringComparison.Ordinal))
                    {
                        var value = ReadIntegerValue(reader, type);
                        return value is >= 1 and <= 512 ? value : 0;
                    }

                    SkipValue(reader, type);
                }
            }
            catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
            {
                AppLog.Debug("Local AI Assistant could not read GGUF block_count: " + ex.GetType().Name + ": " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// A GGUF string is a 64-bit byte length followed by UTF-8 bytes; lengths over 16 MiB are
        /// rejected before allocating.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            var length = reader.ReadUInt64();
            if (length > 16 * MiB)
            {
                throw new InvalidDataException(AppText.T("AssistantErrorGgufStringLength"));
            }

            return System.Text.Encoding.UTF8.GetString(reader.ReadBytes(checked((int)length)));
        }

        /// <summary>
        /// Codes 0 to 5, 10 and 11 are the GGUF integer types. Checked casts throw on values
        /// outside int, and any other type throws; both end in TryRead's 0.
        /// </summary>
        private static int ReadIntegerValue(BinaryReader reader, uint type)
        {
            return type switch
            {
                0 => reader.ReadByte(),
                1 => reader.ReadSByte(),
                2 => reader.ReadUInt16(),
                3 => reader.ReadInt16(),
                4 => checked((int)reader.ReadUInt32()),
                5 => reader.ReadInt32(),
                10 => checked((int)reader.ReadUInt64()),
                11 => checked((int)reader.ReadInt64()),
                _ => throw new InvalidDataException(AppText.Format("AssistantErrorGgufBlockCountType", type))
            };
        }

        /// <summary>
        /// Moves past one value: fixed-width types by seeking their byte size, strings by reading
        /// them, and arrays (9) by reading element type and count, then skipping each element
        /// recursively, which also covers nested arrays. Counts above 10 million and unknown types
        /// throw.
        /// </summary>
        private static void SkipValue(BinaryReader reader, uint type)
        {
            switch (type)
            {
                case 0 or 1 or 7: reader.BaseStream.Seek(1, SeekOrigin.Current); break;
                case 2 or 3: reader.BaseStream.Seek(2, SeekOrigin.Current); break;
                case 4 or 5 or 6: reader.BaseStream.Seek(4, SeekOrigin.Current); break;
                case 10 or 11 or 12: reader.BaseStream.Seek(8, SeekOrigin.Current); break;
                case 8: ReadString(reader); break;
                case 9:
                    var elementType = reader.ReadUInt32();
                    var elementCount = reader.ReadUInt64();
                    if (elementCount > 10_000_000)
                    {
                        throw new InvalidDataException(AppText.T("AssistantErrorGgufArrayLength"));
                    }

                    for (ulong i = 0; i < elementCount; i++)
                    {
                        SkipValue(reader, elementType);
                    }

                    break;
                default:
                    throw new InvalidDataException(AppText.Format("AssistantErrorGgufMetadataType", type));
            }
        }
    }
}

/// <summary>
/// Describes the chosen inference backend; Cpu builds a state with offload unsupported and unused
/// and no adapter name.
/// </summary>
internal sealed record AssistantGpuBackendState(
    bool BackendSupportsGpuOffload,
    bool ShouldUseGpu,
    string? AdapterName,
    string BackendDescription)
{
    public static AssistantGpuBackendState Cpu(string description)
    {
        return new(false, false, null, description);
    }
}
