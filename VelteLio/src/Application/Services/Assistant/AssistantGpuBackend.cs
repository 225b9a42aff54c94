using System.Runtime.InteropServices;
using LLama.Native;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Chooses the llama.cpp backend before the native library is first loaded (Vulkan only for a
/// suitable GPU, with fallback to the CPU build) and reports what the loaded library can do.
/// </summary>
internal static class AssistantGpuBackend
{
    internal static AssistantGpuBackendState ConfigureAndProbe(AssistantGpuAssessment assessment)
    {
        try
        {
            // The backend is fixed once the library is loaded; later runtimes keep it.
            if (!NativeLibraryConfig.LLama.LibraryHasLoaded)
            {
                NativeLibraryConfig.All.WithCuda(false).WithVulkan(assessment.IsSuitable).WithAutoFallback(true);
            }

            var supportsOffload = NativeApi.llama_supports_gpu_offload();
            var devices = Enumerable.Range(0, (int)NativeApi.ggml_backend_dev_count())
                .Select(index => Marshal.PtrToStringUTF8(NativeApi.ggml_backend_dev_name(NativeApi.ggml_backend_dev_get((nuint)index))));
            return new AssistantGpuBackendState(
                supportsOffload,
                supportsOffload && assessment.IsSuitable,
                assessment.AdapterName,
                "llama.cpp devices=" + string.Join('/', devices));
        }
        catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Warning("Local AI Assistant backend probe failed; CPU only. " + ex.GetType().Name + ": " + ex.Message);
            return AssistantGpuBackendState.Cpu("CPU (backend probe failed: " + ex.GetType().Name + ")");
        }
    }
}
