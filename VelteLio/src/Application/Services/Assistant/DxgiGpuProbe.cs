/*
 * Calls DXGI directly through COM vtables, without an interop wrapper, to list adapters with name,
 * software flag, dedicated memory and, where available, free video memory budget. A factory is
 * created, adapters are enumerated by index until the call fails, and each adapter is described
 * and queried before it is released. Probe errors allowed by the exception policy are logged, and
 * the adapters found up to that point are returned.
 */
using System.Runtime.InteropServices;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// One display adapter; AvailableVideoMemoryBytes is 0 when the system does not report it.
/// </summary>
internal sealed record DxgiGpuAdapter(string Name, bool IsSoftware, ulong DedicatedVideoMemoryBytes, ulong AvailableVideoMemoryBytes);

/// <summary>
/// Lists the display adapters through DXGI on Windows; other systems report none.
/// </summary>
internal static class DxgiGpuProbe
{
    private const uint SoftwareAdapterFlag = 2;
    /// <summary>
    /// Interface IDs passed to CreateDXGIFactory1 and to QueryInterface.
    /// </summary>
    private static readonly Guid FactoryInterface = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid Adapter3Interface = new("645967a4-1392-4310-a798-8053ce3e93fd");

    /// <summary>
    /// The result is empty on non-Windows systems or when the factory cannot be created, and
    /// partial if a probe error stops enumeration.
    /// </summary>
    internal static IReadOnlyList<DxgiGpuAdapter> GetAdapters()
    {
        var adapters = new List<DxgiGpuAdapter>();
        if (!OperatingSystem.IsWindows())
            return adapters;

        var factory = IntPtr.Zero;
        try
        {
            // Copied to a local because the call takes the GUID by ref.
            var iid = FactoryInterface;
            // A negative HRESULT means failure.
            if (CreateDXGIFactory1(ref iid, out factory) < 0)
                return adapters;

            // IDXGIFactory1::EnumAdapters1 fails with DXGI_ERROR_NOT_FOUND after the last adapter.
            for (uint index = 0; Method<EnumAdapters1>(factory, 12)(factory, index, out var adapter) >= 0; index++)
            {
                // Every enumerated adapter pointer is released, even when its description fails.
                try
                {
                    // An adapter whose description cannot be read is skipped, and enumeration goes
                    // on.
                    if (Method<GetDesc1>(adapter, 10)(adapter, out var description) >= 0)
                    {
                        adapters.Add(new DxgiGpuAdapter(
                            description.Description,
                            (description.Flags & SoftwareAdapterFlag) != 0,
                            description.DedicatedVideoMemory,
                            QueryAvailableVideoMemory(adapter)));
                    }
                }
                finally
                {
                    Marshal.Release(adapter);
                }
            }
        }
        catch (Exception ex) when (AssistantExceptionPolicy.IsRecoverableDiagnosticFailure(ex))
        {
            AppLog.Debug("Local AI Assistant DXGI adapter probe failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Only a factory that was actually created is released.
            if (factory != IntPtr.Zero)
                Marshal.Release(factory);
        }

        return adapters;
    }

    /// <summary>
    /// Local video memory budget minus current use (IDXGIAdapter3, Windows 10 and later).
    /// </summary>
    private static ulong QueryAvailableVideoMemory(IntPtr adapter)
    {
        var iid = Adapter3Interface;
        // Where the adapter does not support the interface, available memory is reported as 0.
        if (Marshal.QueryInterface(adapter, in iid, out var adapter3) < 0)
            return 0;
        try
        {
            // Node 0 and group 0 are queried. A budget of 8 GB with 2 GB in use gives 6 GB, and
            // usage at or above the budget gives 0.
            return Method<QueryVideoMemoryInfo>(adapter3, 14)(adapter3, 0, 0, out var info) >= 0 && info.Budget > info.CurrentUsage
                ? info.Budget - info.CurrentUsage
                : 0;
        }
        finally
        {
            Marshal.Release(adapter3);
        }
    }

    /// <summary>
    /// Reads the vtable pointer at the start of the COM object, then the function pointer at slot
    /// times pointer size. Slot 12 on a 64-bit process is byte offset 96.
    /// </summary>
    private static T Method<T>(IntPtr instance, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size));

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1(IntPtr factory, uint index, out IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1(IntPtr adapter, out AdapterDescription1 description);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int QueryVideoMemoryInfo(IntPtr adapter, uint nodeIndex, int memorySegmentGroup, out VideoMemoryInfo info);

    /// <summary>
    /// GetDesc1 writes into this struct, so field order and sizes must match the native layout.
    /// nuint follows the pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDescription1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint AdapterLuidLowPart;
        public int AdapterLuidHighPart;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct VideoMemoryInfo
    {
        public ulong Budget;
        public ulong CurrentUsage;
        public ulong AvailableForReservation;
        public ulong CurrentReservation;
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
}
