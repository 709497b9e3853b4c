/*
 * Reads a temperature for each graphics card directly from the graphics driver through gdi32's
 * D3DKMT calls. Read lists the adapters into an unmanaged buffer and skips repeated LUIDs. It gets
 * each adapter's performance data through the generic Query helper, and asks ReadName for a
 * display name only when the temperature is usable. Every adapter handle from the enumeration is
 * closed, and every unmanaged buffer is freed, in finally blocks.
 */
using System.Runtime.InteropServices;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// Graphics-card temperatures, read from the GPU driver through the D3DKMT adapter interface.
/// </summary>
/// <remarks>
/// <see cref="AdapterPerfData.Temperature"/> is in tenths of a degree Celsius. Zero, or anything above 150°C, is
/// treated as no reading. Adapters that share a LUID are reported once.
/// </remarks>
internal static class GpuTemperatures
{
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 data);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo data);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTCloseAdapter(ref CloseAdapter data);

    /// <summary>
    /// Field order and types fix the marshalled size and offsets handed to the driver, so changing
    /// any of these structs shifts every value read back.
    /// </summary>
    private struct EnumAdapters2 { public uint NumAdapters; public nint Adapters; }

    private struct AdapterInfo
    {
        public uint Handle;
        public uint LuidLow;
        public int LuidHigh;
        public uint NumOfSources;
        public int PrecisePresentRegionsPreferred;
    }

    private struct QueryAdapterInfo
    {
        public uint Adapter;
        public int Type;
        public nint PrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    private struct AdapterPerfData
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOC, MemoryBandwidth, PcieBandwidth;
        public uint FanRpm, Power;
        public uint Temperature;        // tenths of a degree
        public byte PowerStateOverride;
    }

    private struct CloseAdapter { public uint Adapter; }

    private const int KmtqaitypeAdapterRegistryInfo = 8;
    private const int KmtqaitypeAdapterPerfData = 62;

    public static List<TemperatureSensor> Read()
    {
        var sensors = new List<TemperatureSensor>();
        var enumerate = new EnumAdapters2();
        // The first call runs with Adapters still zero and supplies only the NumAdapters count; a
        // nonzero status or a count of zero returns the empty list.
        if (D3DKMTEnumAdapters2(ref enumerate) != 0 || enumerate.NumAdapters == 0)
            return sensors;

        int infoSize = Marshal.SizeOf<AdapterInfo>();
        // One AdapterInfo slot per counted adapter, so a count of 2 reserves 2 ×
        // SizeOf<AdapterInfo> bytes.
        nint list = Marshal.AllocHGlobal(infoSize * (int)enumerate.NumAdapters);
        try
        {
            enumerate.Adapters = list;
            // The second call, now given the buffer, fills it with one AdapterInfo per adapter.
            if (D3DKMTEnumAdapters2(ref enumerate) != 0) return sensors;

            var seen = new HashSet<(uint, int)>();
            for (int i = 0; i < enumerate.NumAdapters; i++)
            {
                var info = Marshal.PtrToStructure<AdapterInfo>(list + i * infoSize);
                try
                {
                    // A skipped duplicate still passes through the finally below, so its handle is
                    // closed too.
                    if (!seen.Add((info.LuidLow, info.LuidHigh))) continue;

                    var perf = new AdapterPerfData();
                    if (!Query(info.Handle, KmtqaitypeAdapterPerfData, ref perf)) continue;

                    // Zero or above 150°C means the driver has no reading.
                    if (perf.Temperature is > 1500 or 0) continue;

                    // The fallback number counts only the sensors already added, so if the first
                    // adapter has no reading, the next one becomes "Graphics card 1".
                    var name = ReadName(info.Handle) ?? $"Graphics card {sensors.Count + 1}";
                    // For example, LuidHigh 0 and LuidLow 42 give the id "gpu:0:42", and a
                    // Temperature of 653 becomes 65.3.
                    sensors.Add(new TemperatureSensor($"gpu:{info.LuidHigh}:{info.LuidLow}", name, SensorKind.Gpu,
                        Math.Round(perf.Temperature / 10.0, 1),
                        perf.FanRpm > 0 ? $"Graphics driver • fan {perf.FanRpm:N0} rpm" : "Graphics driver", false));
                }
                finally
                {
                    var close = new CloseAdapter { Adapter = info.Handle };
                    D3DKMTCloseAdapter(ref close);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(list);
        }
        return sensors;
    }

    /// <summary>
    /// Copies the caller's struct into the buffer before the query, so its fields go to the driver
    /// as input; on a nonzero status, data keeps its incoming value and false is returned.
    /// </summary>
    private static bool Query<T>(uint adapter, int type, ref T data) where T : struct
    {
        int size = Marshal.SizeOf<T>();
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(data, buffer, false);
            var query = new QueryAdapterInfo { Adapter = adapter, Type = type, PrivateDriverData = buffer, PrivateDriverDataSize = (uint)size };
            if (D3DKMTQueryAdapterInfo(ref query) != 0) return false;
            data = Marshal.PtrToStructure<T>(buffer);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The adapter's name from its registry info (the first 260 wide characters of a 2080-byte buffer), or null
    /// when the query fails or the name is empty.
    /// </summary>
    private static string? ReadName(uint adapter)
    {
        nint registry = Marshal.AllocHGlobal(260 * 8);
        try
        {
            var data = new QueryAdapterInfo { Adapter = adapter, Type = KmtqaitypeAdapterRegistryInfo,
                                              PrivateDriverData = registry, PrivateDriverDataSize = (uint)(260 * 8) };
            if (D3DKMTQueryAdapterInfo(ref data) != 0) return null;
            // Trailing NULs and spaces are trimmed, then the text is cut at the first remaining
            // NUL, so only the leading string in the buffer is kept.
            var name = Marshal.PtrToStringUni(registry, 260)!.TrimEnd('\0').Trim();
            int end = name.IndexOf('\0');
            if (end >= 0) name = name[..end];
            return name.Length > 0 ? name : null;
        }
        finally
        {
            Marshal.FreeHGlobal(registry);
        }
    }
}
