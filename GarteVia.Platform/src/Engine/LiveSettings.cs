using System.ComponentModel;
using System.Runtime.InteropServices;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Engine;

/// <summary>
/// Puts settings the engine has just written to the registry into effect now, through
/// SystemParametersInfo. The registry already holds the values, so they are only sent, not saved again.
/// </summary>
public sealed unsafe partial class LiveSettings : ILiveSettings
{
    private const uint SetMouseAction = 0x0004, SetKeyboardSpeed = 0x000B, SetDeskWallpaper = 0x0014, SetKeyboardDelay = 0x0017,
        SetDragFullWindowsAction = 0x0025, GetFilterKeys = 0x0032, GetToggleKeys = 0x0034, GetStickyKeys = 0x003A, SetMouseSpeedAction = 0x0071;
    private const uint SendChange = 0x2;
    /// <summary>SKF_, FKF_ and TKF_HOTKEYACTIVE all have this value.</summary>
    private const uint HotkeyActive = 0x4;
    private const uint SettingChange = 0x001A, AbortIfHung = 0x2;
    private const int AssociationChanged = 0x08000000;

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint action, uint uiParam, void* pvParam, uint winIni);

    [LibraryImport("user32.dll", EntryPoint = "SendMessageTimeoutW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint SendMessageTimeout(nint window, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    [LibraryImport("shell32.dll")]
    private static partial void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public void SetMouse(int threshold1, int threshold2, int acceleration)
    {
        var values = stackalloc int[] { threshold1, threshold2, acceleration };
        Send(SetMouseAction, 0, values);
    }

    public void SetMouseSpeed(int speed) => Send(SetMouseSpeedAction, 0, (void*)speed);

    public void SetKeyboard(int delay, int speed)
    {
        Send(SetKeyboardDelay, (uint)delay, null);
        Send(SetKeyboardSpeed, (uint)speed, null);
    }

    public void SetUiEffect(uint spiSetAction, bool on) => Send(spiSetAction, 0, (void*)(on ? 1 : 0));

    public void SetDragFullWindows(bool on) => Send(SetDragFullWindowsAction, on ? 1u : 0u, null);

    public void SetAccessibilityShortcut(AccessibilityShortcut feature, bool active)
    {
        // STICKYKEYS and TOGGLEKEYS are a size and flags; FILTERKEYS adds four timings. The whole
        // structure is read, its hotkey flag changed, and written back with the SET action, which
        // is one above the GET.
        var get = feature switch
        {
            AccessibilityShortcut.StickyKeys => GetStickyKeys,
            AccessibilityShortcut.FilterKeys => GetFilterKeys,
            _ => GetToggleKeys,
        };
        var state = stackalloc uint[6];
        state[0] = feature == AccessibilityShortcut.FilterKeys ? 24u : 8u;
        if (!SystemParametersInfo(get, state[0], state, 0)) throw new Win32Exception();
        state[1] = active ? state[1] | HotkeyActive : state[1] & ~HotkeyActive;
        Send(get + 1, state[0], state);
    }

    public void BroadcastSettingChange(string area) =>
        // Every top-level window hears it; one that hangs is skipped after five seconds.
        SendMessageTimeout(0xFFFF, SettingChange, 0, area, AbortIfHung, 5000, out _);

    public void RefreshShell() => SHChangeNotify(AssociationChanged, 0, 0, 0);

    public void SetWallpaper(string path)
    {
        fixed (char* text = path) Send(SetDeskWallpaper, 0, text);
    }

    private static void Send(uint action, uint uiParam, void* pvParam)
    {
        if (!SystemParametersInfo(action, uiParam, pvParam, SendChange)) throw new Win32Exception();
    }
}
