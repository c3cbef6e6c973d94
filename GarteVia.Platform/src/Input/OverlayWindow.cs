using System.Runtime.InteropServices;
using GarteVia.Platform.Processes;

namespace GarteVia.Platform.Input;

/// <summary>
/// What the crosshair window needs from Windows: to let every click through, stay on top, keep
/// out of recordings, and know what is in front of it.
/// </summary>
public static partial class OverlayWindow
{
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000, WsExNoActivate = 0x08000000;
    private static readonly nint HwndTopmost = -1;
    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoActivate = 0x10, SwpNoOwnerZOrder = 0x200;
    /// <summary>WDA_EXCLUDEFROMCAPTURE; WDA_NONE is 0.</summary>
    private const uint ExcludeFromCapture = 0x11;
    private const int VkRButton = 0x02;

    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static partial nint GetWindowLongPtr(nint window, int index);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static partial nint SetWindowLongPtr(nint window, int index, nint value);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetWindowDisplayAffinity(nint window, uint affinity);

    [LibraryImport("user32.dll")]
    private static partial short GetAsyncKeyState(int key);

    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out int processId);

    /// <summary>The exe of the program in front, or null when it is this one or can't be read.</summary>
    public static string? Front(int ownProcessId)
    {
        var window = GetForegroundWindow();
        if (window == 0) return null;
        GetWindowThreadProcessId(window, out var processId);
        return processId == ownProcessId ? null : ProcessImage.PathOf(processId);
    }

    public static bool IsRightButtonDown() => (GetAsyncKeyState(VkRButton) & 0x8000) != 0;

    /// <summary>Clicks, focus and the task switcher all pass the window by.</summary>
    public static void MakeClickThrough(nint window)
    {
        var style = (long)GetWindowLongPtr(window, GwlExStyle);
        SetWindowLongPtr(window, GwlExStyle, (nint)(style | WsExTransparent | WsExLayered | WsExNoActivate | WsExToolWindow));
    }

    public static void LeaveOutOfRecordings(nint window, bool leaveOut) =>
        SetWindowDisplayAffinity(window, leaveOut ? ExcludeFromCapture : 0);

    public static void KeepOnTop(nint window) =>
        SetWindowPos(window, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder);

    /// <summary>In device pixels, above every window that isn't topmost.</summary>
    public static void Place(nint window, int x, int y, int width, int height) =>
        SetWindowPos(window, HwndTopmost, x, y, width, height, SwpNoActivate | SwpNoOwnerZOrder);
}
