using System.Runtime.InteropServices;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Hardware;

/// <summary>The displays attached to the desktop, with their current mode and the fastest refresh their panel offers at it.</summary>
public sealed unsafe partial class DisplayReader : IDisplayReader
{
    private const uint AttachedToDesktop = 0x1, PrimaryDevice = 0x4;
    private const int CurrentSettings = -1;

    // DISPLAY_DEVICEW (wingdi.h).
    private struct DisplayDevice
    {
        public uint Size;
        public fixed char DeviceName[32];
        public fixed char DeviceString[128];
        public uint StateFlags;
        public fixed char DeviceId[128];
        public fixed char DeviceKey[128];
    }

    // DEVMODEW (wingdi.h); only the size and the display fields after the form name are read.
    private struct DevMode
    {
        public fixed char DeviceName[32];
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public fixed byte PrinterOrDisplay[16];
        public short Color, Duplex, YResolution, TTOption, Collate;
        public fixed char FormName[32];
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public fixed uint IcmAndPanning[8];
    }

    [LibraryImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumDisplayDevices(string? device, uint index, DisplayDevice* info, uint flags);

    [LibraryImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumDisplaySettings(string device, int mode, DevMode* settings);

    public IReadOnlyList<MonitorInfo> Monitors()
    {
        var monitors = new List<MonitorInfo>();
        var adapter = new DisplayDevice { Size = (uint)sizeof(DisplayDevice) };
        for (uint i = 0; EnumDisplayDevices(null, i, &adapter, 0); i++)
        {
            if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
            var name = new string(adapter.DeviceName);
            var now = new DevMode { Size = (ushort)sizeof(DevMode) };
            if (!EnumDisplaySettings(name, CurrentSettings, &now)) continue;

            // Every mode the panel lists at the current resolution; the highest refresh is its ceiling.
            double? fastest = null;
            var mode = new DevMode { Size = (ushort)sizeof(DevMode) };
            for (var m = 0; EnumDisplaySettings(name, m, &mode); m++)
                if (mode.PelsWidth == now.PelsWidth && mode.PelsHeight == now.PelsHeight)
                    fastest = Math.Max(fastest ?? 0, mode.DisplayFrequency);

            // The monitor on this output names the panel; the output's own name is the fallback.
            var monitor = new DisplayDevice { Size = (uint)sizeof(DisplayDevice) };
            var label = EnumDisplayDevices(name, 0, &monitor, 0) ? new string(monitor.DeviceString) : new string(adapter.DeviceString);
            monitors.Add(new MonitorInfo(label, (int)now.PelsWidth, (int)now.PelsHeight, now.DisplayFrequency,
                (adapter.StateFlags & PrimaryDevice) != 0, fastest));
        }
        return monitors;
    }
}
