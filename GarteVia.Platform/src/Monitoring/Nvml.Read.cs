/*
 * Loads NVIDIA's management library at run time and calls its exports through unmanaged function
 * pointers found by name. Open tries each known location in turn, starts the library and collects
 * a handle per card; the instance it returns keeps the library loaded until Dispose shuts it down
 * and frees it. Sample reads only the first card, while Load takes the highest load across all
 * cards, and both throw once disposed.
 */
using System.Runtime.InteropServices;

namespace GarteVia.Platform.Monitoring;

internal sealed unsafe partial class Nvml
{
    private Nvml(nint library, nint[] devices)
    {
        _library = library;
        _devices = devices;
    }

    /// <summary>NVML started on the driver's own copy; null without an NVIDIA driver or card.</summary>
    public static Nvml? Open()
    {
        // Current drivers put it in System32; older ones in NVSMI.
        foreach (var path in new[]
                 {
                     Path.Combine(Environment.SystemDirectory, "nvml.dll"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvml.dll"),
                 })
        {
            // A path that won't load is skipped, so the next location is tried.
            if (!NativeLibrary.TryLoad(path, out var library)) continue;
            try
            {
                if (((delegate* unmanaged<int>)NativeLibrary.GetExport(library, "nvmlInit_v2"))() == Success)
                {
                    uint count;
                    // With no cards, the library is shut down below and freed, and Open moves on,
                    // so an instance always holds at least one handle.
                    if (((delegate* unmanaged<uint*, int>)NativeLibrary.GetExport(library, "nvmlDeviceGetCount_v2"))(&count) == Success && count > 0)
                    {
                        var devices = new nint[count];
                        var byIndex = (delegate* unmanaged<uint, nint*, int>)NativeLibrary.GetExport(library, "nvmlDeviceGetHandleByIndex_v2");
                        // Pinning the array lets each call write card i's handle straight into
                        // slot i.
                        fixed (nint* handles = devices)
                            for (uint i = 0; i < count; i++) byIndex(i, handles + i);
                        return new Nvml(library, devices);
                    }
                    ((delegate* unmanaged<int>)NativeLibrary.GetExport(library, "nvmlShutdown"))();
                }
            }
            catch (EntryPointNotFoundException) { }
            // Reached when starting fails, no card is found or an export is missing, so the
            // library is released before the next path is tried.
            NativeLibrary.Free(library);
        }
        return null;
    }

    /// <summary>The first card's temperature and graphics clock, and whether heat or power is holding it back; null where the driver doesn't say.</summary>
    public (double? TempC, double? ClockMhz, bool? HeatSlowdown, bool? PowerLimit) Sample()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        uint temp, clock;
        ulong reasons;
        var device = _devices[0];
        var hasTemp = ((delegate* unmanaged<nint, int, uint*, int>)Export("nvmlDeviceGetTemperature"))(device, TemperatureGpu, &temp) == Success;
        var hasClock = ((delegate* unmanaged<nint, int, uint*, int>)Export("nvmlDeviceGetClockInfo"))(device, ClockGraphics, &clock) == Success;
        var hasReasons = ((delegate* unmanaged<nint, ulong*, int>)Export("nvmlDeviceGetCurrentClocksThrottleReasons"))(device, &reasons) == Success;
        // Each value is null when its call didn't succeed, which tells an unsupported reading
        // apart from a zero one; either the software or the hardware bit is enough to flag heat or
        // power.
        return (hasTemp ? temp : null,
            hasClock ? clock : null,
            hasReasons ? (reasons & (SwThermalSlowdown | HwThermalSlowdown)) != 0 : null,
            hasReasons ? (reasons & (SwPowerCap | HwPowerBrakeSlowdown)) != 0 : null);
    }

    /// <summary>The busiest card's load, 0–100; null when no card reports one.</summary>
    public double? Load()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var rates = (delegate* unmanaged<nint, Rates*, int>)Export("nvmlDeviceGetUtilizationRates");
        double? busiest = null;
        foreach (var device in _devices)
        {
            Rates now;
            // The first success compares against 0, so cards at 40 and 75 give 75, and with no
            // success the result stays null.
            if (rates(device, &now) == Success) busiest = Math.Max(busiest ?? 0, now.Gpu);
        }
        return busiest;
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the library is never shut down or freed twice.
        if (_disposed) return;
        _disposed = true;
        ((delegate* unmanaged<int>)Export("nvmlShutdown"))();
        NativeLibrary.Free(_library);
    }

    private nint Export(string name) => NativeLibrary.GetExport(_library, name);
}
