/*
 * Asks the kernel-mode graphics interface for every adapter, then queries each adapter's type and
 * its WDDM 2.7 capability word. Each adapter that answers the second query becomes a
 * GpuSchedulingCaps keyed by its LUID.
 */
using System.Runtime.InteropServices;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Hardware;

/// <summary>What each graphics adapter's driver says about hardware-accelerated GPU scheduling (d3dkmthk.h).</summary>
internal static unsafe partial class GpuScheduling
{
    // KMTQUERYADAPTERINFOTYPE values, and the D3DKMT_ADAPTERTYPE bit for a software adapter.
    private const int AdapterType = 15, Wddm27Caps = 70;
    private const uint SoftwareDevice = 0x4;

    /// <summary>
    /// Pack = 4 puts Luid at offset 4, right after Handle, so each entry is 20 bytes rather than
    /// the 24 that default alignment would give; the driver fills an array of these.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct AdapterInfo
    {
        public uint Handle;
        public long Luid;
        public uint NumOfSources;
        public int PrecisePresentRegionsPreferred;
    }

    private struct EnumAdapters2
    {
        public uint Count;
        public AdapterInfo* Adapters;
    }

    private struct QueryAdapterInfo
    {
        public uint Adapter;
        public int Type;
        public void* Data;
        public uint Size;
    }

    [LibraryImport("gdi32.dll")]
    private static partial int D3DKMTEnumAdapters2(EnumAdapters2* adapters);

    [LibraryImport("gdi32.dll")]
    private static partial int D3DKMTQueryAdapterInfo(QueryAdapterInfo* query);

    [LibraryImport("gdi32.dll")]
    private static partial int D3DKMTCloseAdapter(uint* adapter);

    /// <summary>One entry per adapter whose driver answers (WDDM 2.7 and later).</summary>
    public static IReadOnlyList<GpuSchedulingCaps> Read()
    {
        // The first call only counts the adapters.
        var enumeration = new EnumAdapters2();
        // Adapters is still null here, so this call only reports the count; a failure or zero
        // adapters ends with an empty list.
        if (D3DKMTEnumAdapters2(&enumeration) != 0 || enumeration.Count == 0) return [];
        var adapters = new AdapterInfo[enumeration.Count];
        // The array is pinned only while the driver writes into it.
        fixed (AdapterInfo* buffer = adapters)
        {
            enumeration.Adapters = buffer;
            if (D3DKMTEnumAdapters2(&enumeration) != 0) return [];
        }

        var caps = new List<GpuSchedulingCaps>();
        // The count comes from the second call, which may be smaller than the array.
        foreach (var adapter in adapters.Take((int)enumeration.Count))
        {
            uint type = 0, wddm = 0;
            // If the type query fails, the adapter still gets through, marked as not software.
            var hasType = Query(adapter.Handle, AdapterType, &type);
            if (Query(adapter.Handle, Wddm27Caps, &wddm))
                caps.Add(new GpuSchedulingCaps(adapter.Luid, hasType && (type & SoftwareDevice) != 0,
                    (wddm & 0x1) != 0, (wddm & 0x2) != 0, (wddm & 0x4) != 0));
            // Every opened handle is closed, whether its adapter answered or not. The copy is
            // needed because a foreach variable can't have its address taken.
            var handle = adapter.Handle;
            D3DKMTCloseAdapter(&handle);
        }
        return caps;
    }

    private static bool Query(uint adapter, int type, uint* value)
    {
        var query = new QueryAdapterInfo { Adapter = adapter, Type = type, Data = value, Size = sizeof(uint) };
        return D3DKMTQueryAdapterInfo(&query) == 0;
    }
}
