using System.Runtime.InteropServices;

namespace GarteVia.Platform.Input;

/// <summary>
/// Raw mouse reports (WM_INPUT), delivered to one window even while another program is in front,
/// so the mouse's own report rate can be timed.
/// </summary>
public static unsafe partial class RawMouseInput
{
    private const ushort GenericDesktop = 0x01, Mouse = 0x02;
    private const uint InputSink = 0x00000100, Remove = 0x00000001;
    private const uint RidInput = 0x10000003;
    private const uint TypeMouse = 0;

    private struct RawInputDevice
    {
        public ushort UsagePage, Usage;
        public uint Flags;
        public nint Target;
    }

    private struct RawInputHeader
    {
        public uint Type, Size;
        public nint Device, WParam;
    }

    /// <summary>RAWINPUT for a mouse: the header, then RAWMOUSE.</summary>
    private struct RawMouse
    {
        public RawInputHeader Header;
        public ushort Flags, Padding;
        public uint Buttons, RawButtons;
        public int LastX, LastY;
        public uint ExtraInformation;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool RegisterRawInputDevices(RawInputDevice* devices, uint count, uint size);

    [LibraryImport("user32.dll")]
    private static partial uint GetRawInputData(nint input, uint command, void* data, ref uint size, uint headerSize);

    public static bool Register(nint window)
    {
        var device = new RawInputDevice { UsagePage = GenericDesktop, Usage = Mouse, Flags = InputSink, Target = window };
        return RegisterRawInputDevices(&device, 1, (uint)sizeof(RawInputDevice));
    }

    public static void Unregister()
    {
        var device = new RawInputDevice { UsagePage = GenericDesktop, Usage = Mouse, Flags = Remove, Target = 0 };
        RegisterRawInputDevices(&device, 1, (uint)sizeof(RawInputDevice));
    }

    /// <summary>Whether the WM_INPUT behind <paramref name="lParam"/> is a mouse moving, and which mouse.</summary>
    public static bool TryReadMove(nint lParam, out nint device)
    {
        device = 0;
        RawMouse input;
        var size = (uint)sizeof(RawMouse);
        if (GetRawInputData(lParam, RidInput, &input, ref size, (uint)sizeof(RawInputHeader)) == uint.MaxValue
            || input.Header.Type != TypeMouse)
            return false;
        device = input.Header.Device;
        // A button-only report carries no movement, so it isn't one of the reports a moving
        // mouse sends at its polling rate.
        return input.LastX != 0 || input.LastY != 0;
    }
}
