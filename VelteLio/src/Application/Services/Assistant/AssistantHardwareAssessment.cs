using System.Runtime.InteropServices;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// CPU and memory against the assistant's minimum (4 logical CPUs, 8 GB RAM) and recommendation
/// (8 CPUs, 16 GB). Rating judges CPU and memory alone; SetupRating also lowers a good machine
/// without a suitable GPU to Limited.
/// </summary>
internal sealed record AssistantHardwareAssessment(
    AssistantHardwareRating Rating,
    AssistantHardwareRating SetupRating,
    int LogicalProcessorCount,
    ulong TotalMemoryBytes,
    ulong AvailableMemoryBytes,
    long ModelBytes,
    AssistantGpuAssessment Gpu,
    IReadOnlyList<string> Reasons)
{
    private const ulong GiB = 1024UL * 1024UL * 1024UL;

    internal bool ShouldWarn => SetupRating != AssistantHardwareRating.Good;

    internal static AssistantHardwareAssessment Evaluate(string modelDirectory)
    {
        var modelBytes = FileLength(Path.Combine(modelDirectory, AssistantModelIntegrity.LargeChatModel.FileName))
            + FileLength(Path.Combine(modelDirectory, AssistantModelIntegrity.EmbeddingModel.FileName));
        var (total, available) = ReadMemory();
        var cpus = Environment.ProcessorCount;
        // Installed memory is counted in whole GB, since the OS reports a little less than is built in.
        var totalGiB = Math.Round(total / (double)GiB);
        // Free memory must hold the models (4 GB while their size is unknown) plus 1 GB of work space.
        var minimumFree = (modelBytes > 0 ? (ulong)modelBytes : 4 * GiB) + GiB;
        var reasons = new List<string>();
        var poor = false;
        var limited = false;

        void Check(bool belowMinimum, string minimumReason, bool belowRecommended, string recommendedReason)
        {
            if (belowMinimum)
            {
                reasons.Add(minimumReason);
                poor = true;
            }
            else if (belowRecommended)
            {
                reasons.Add(recommendedReason);
                limited = true;
            }
        }

        Check(!Environment.Is64BitProcess, "32BitProcess", false, string.Empty);
        Check(cpus < 4, "CpuBelowMinimum", cpus < 8, "CpuBelowRecommended");
        Check(totalGiB < 8, "RamBelowMinimum", totalGiB < 16, "RamBelowRecommended");
        // Zero means the free memory could not be read; no verdict is given on it then.
        Check(available > 0 && available < minimumFree, "AvailableRamBelowMinimum",
            available > 0 && available < 2 * minimumFree, "AvailableRamBelowRecommended");

        var gpu = AssistantGpuAssessment.Evaluate(modelDirectory);
        var rating = poor ? AssistantHardwareRating.Poor : limited ? AssistantHardwareRating.Limited : AssistantHardwareRating.Good;
        var setupRating = rating == AssistantHardwareRating.Good && !gpu.IsSuitable ? AssistantHardwareRating.Limited : rating;
        return new AssistantHardwareAssessment(rating, setupRating, cpus, total, available, modelBytes, gpu, reasons);
    }

    private static long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>
    /// Total and free physical memory: GlobalMemoryStatusEx on Windows, /proc/meminfo on Linux,
    /// otherwise the runtime's view of the last garbage collection.
    /// </summary>
    private static (ulong Total, ulong Available) ReadMemory()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                if (GlobalMemoryStatusEx(ref status))
                    return (status.TotalPhys, status.AvailPhys);
            }
            else if (File.Exists("/proc/meminfo"))
            {
                var values = File.ReadLines("/proc/meminfo")
                    .Select(line => line.Split(':', 2))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => ulong.TryParse(parts[1].Replace("kB", string.Empty).Trim(), out var kb) ? kb * 1024 : 0);
                return (values.GetValueOrDefault("MemTotal"), values.GetValueOrDefault("MemAvailable"));
            }
        }
        catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Debug("Local AI Assistant memory probe failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        var info = GC.GetGCMemoryInfo();
        var total = (ulong)Math.Max(0, info.TotalAvailableMemoryBytes);
        return (total, total - Math.Min(total, (ulong)Math.Max(0, info.MemoryLoadBytes)));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
