using System.Runtime.InteropServices;

namespace GarteVia.Platform.Input;

/// <summary>System-wide shortcuts, answered as WM_HOTKEY on the window they are registered to.</summary>
public static partial class GlobalHotkey
{
    /// <summary>MOD_NOREPEAT: holding the keys fires once.</summary>
    public const uint NoRepeat = 0x4000;

    [LibraryImport("user32.dll", EntryPoint = "RegisterHotKey")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [LibraryImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool UnregisterHotKey(nint window, int id);

    /// <summary>False when another program already owns the shortcut.</summary>
    public static bool Register(nint window, int id, uint modifiers, uint key) => RegisterHotKey(window, id, modifiers, key);

    public static void Unregister(nint window, int id) => UnregisterHotKey(window, id);
}
