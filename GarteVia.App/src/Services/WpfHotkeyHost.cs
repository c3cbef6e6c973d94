/*
 * Registers one system-wide shortcut for a window and calls back when it is pressed. Register maps
 * a fixed set of shortcut strings to modifier and key codes, registers them on the window handle
 * under a single id, and hooks that handle's messages. Hook then invokes the stored callback.
 * Because the id is fixed, only one shortcut is active at a time.
 */
namespace GarteVia.App.Services;

using System;
using System.Windows.Interop;
using GarteVia.Platform.Input;
using GarteVia.Presentation.Services;
using SystemSounds = System.Media.SystemSounds;

/// <summary>
/// Global shortcuts via RegisterHotKey, answered by a message hook on the window handle.
/// </summary>
public sealed class WpfHotkeyHost : IHotkeyHost
{
    private readonly System.Windows.Window window;
    private const int HotkeyId = 0x4354;
    private const uint VkF10 = 0x79;
    private const uint VkM = 0x4D;
    private const uint VkR = 0x52;
    private HwndSource? _source;
    private Action? _pressed;

    public WpfHotkeyHost(System.Windows.Window window) => this.window = window;

    public bool Register(string shortcut, Action pressed)
    {
        // An earlier shortcut is dropped first, so if the new one is rejected, none stays active.
        Unregister();
        if (Keys(shortcut) is not { } keys)
            return false;
        var (modifiers, key) = keys;

        // EnsureHandle creates the handle even before the window is shown.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        // MOD_NOREPEAT, so holding the keys fires once.
        if (!GlobalHotkey.Register(handle, HotkeyId, modifiers | GlobalHotkey.NoRepeat, key))
            return false;

        _pressed = pressed;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(Hook);
        return true;
    }

    /// <summary>
    /// Exact, case-sensitive match; any other string yields null and Register returns false.
    /// </summary>
    private static (uint modifiers, uint key)? Keys(string shortcut) => shortcut switch
    {
        "Ctrl+Shift+F10" => (6u, VkF10), // MOD_CONTROL | MOD_SHIFT
        "Ctrl+Alt+R" => (3u, VkR),       // MOD_CONTROL | MOD_ALT
        "Ctrl+Alt+M" => (3u, VkM),       // MOD_CONTROL | MOD_ALT
        _ => null,
    };

    public void Unregister()
    {
        if (_source is null)
            return;
        _source.RemoveHook(Hook);
        GlobalHotkey.Unregister(_source.Handle, HotkeyId);
        _source = null;
        _pressed = null;
    }

    public void Cue(bool started)
    {
        if (started)
            SystemSounds.Asterisk.Play();
        else
            SystemSounds.Exclamation.Play();
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Messages for any other id are left unhandled for other hooks.
        if (msg == 0x0312 /* WM_HOTKEY */ && wParam == HotkeyId)
        {
            handled = true;
            _pressed?.Invoke();
        }
        return IntPtr.Zero;
    }
}
