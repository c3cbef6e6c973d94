/*
 * Pushes registry-stored settings into the live session after tweaks change them. Each PostAction
 * reads the current stored values through the reader, then calls the writer's live-settings or DNS
 * interface. Values are read when Run is called, so Run must come after the registry writes it
 * accompanies. Missing or differently typed values fall back to fixed defaults. Several actions
 * end by broadcasting a setting change that names the area they touched.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Machine;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

internal static class PostActions
{
    /// <summary>
    /// Every key is read from the native 64-bit view of the current user's hive.
    /// </summary>
    private static readonly RegistryPath Mouse = RegistryPath.Parse("HKCU\\Control Panel\\Mouse", RegistryViewKind.Native64);
    private static readonly RegistryPath Keyboard = RegistryPath.Parse("HKCU\\Control Panel\\Keyboard", RegistryViewKind.Native64);
    private static readonly RegistryPath Desktop = RegistryPath.Parse("HKCU\\Control Panel\\Desktop", RegistryViewKind.Native64);
    /// <summary>
    /// Pairs each shortcut with the key whose Flags value decides it; the live calls are made in
    /// this order.
    /// </summary>
    private static readonly (AccessibilityShortcut, RegistryPath)[] AccessibilityFlags =
    {
        (AccessibilityShortcut.StickyKeys, RegistryPath.Parse("HKCU\\Control Panel\\Accessibility\\StickyKeys", RegistryViewKind.Native64)),
        (AccessibilityShortcut.FilterKeys, RegistryPath.Parse("HKCU\\Control Panel\\Accessibility\\Keyboard Response", RegistryViewKind.Native64)),
        (AccessibilityShortcut.ToggleKeys, RegistryPath.Parse("HKCU\\Control Panel\\Accessibility\\ToggleKeys", RegistryViewKind.Native64))
    };

    /// <summary>
    /// A string is parsed with the invariant culture ("10" gives 10, "ten" gives the fallback). A
    /// DWord is cast directly. Anything else, including a null value, returns the fallback.
    /// </summary>
    private static int Int(IMachineReader reader, RegistryPath key, string name, int fallback)
    {
        var v = reader.Registry.Read(key, name).Value;
        return v switch
        {
            RegistryValue.Str s when int.TryParse(s.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) => n,
            RegistryValue.DWord d => (int)d.Value,
            _ => fallback
        };
    }

    /// <summary>
    /// Actions with no case in the switch do nothing.
    /// </summary>
    public static void Run(PostAction action, IMachineReader reader, IMachineWriter writer)
    {
        switch (action)
        {
            case PostAction.RefreshMouse:
                // Each value gets its own fallback (6, 10 and 1), so a key holding only MouseSpeed
                // still sets all three.
                writer.Live.SetMouse(Int(reader, Mouse, "MouseThreshold1", 6),
                                     Int(reader, Mouse, "MouseThreshold2", 10),
                                     Int(reader, Mouse, "MouseSpeed", 1));
                writer.Live.BroadcastSettingChange("Control Panel\\Mouse");
                break;
            case PostAction.RefreshMouseSpeed:
                // Only a string value counts here; a DWord or a missing value gives 10. A parsed
                // number is clamped, so "25" becomes 20 and "0" becomes 1.
                writer.Live.SetMouseSpeed(
                    reader.Registry.Read(Mouse, "MouseSensitivity").Value is RegistryValue.Str s &&
                    int.TryParse(s.Value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var n)
                        ? Math.Clamp(n, 1, 20) : 10);
                writer.Live.BroadcastSettingChange("Control Panel\\Mouse");
                break;
            case PostAction.RefreshKeyboard:
                // Clamping keeps delay in 0–3 and speed in 0–31; a stored delay of 7 is sent as 3.
                writer.Live.SetKeyboard(Math.Clamp(Int(reader, Keyboard, "KeyboardDelay", 1), 0, 3),
                                        Math.Clamp(Int(reader, Keyboard, "KeyboardSpeed", 31), 0, 31));
                writer.Live.BroadcastSettingChange("Control Panel\\Keyboard");
                break;
            case PostAction.BroadcastColorSet:
                writer.Live.BroadcastSettingChange("ImmersiveColorSet");
                break;
            case PostAction.RefreshVisualEffects:
                // When the mask is absent or not binary, no effect bits are set, but the drag
                // setting and the broadcast below still run.
                if (reader.Registry.Read(Desktop, "UserPreferencesMask").Value is RegistryValue.Bin mask)
                {
                    foreach (var bit in Tweaks.Catalog.VisualEffects.OwnedBits)
                    {
                        // Bit n is found in byte n/8 at position n%8, and bits past the end of the
                        // mask count as off. For example, bit 9 tests byte 1 with mask 0x02 and is
                        // sent under 0x1001 + 18 = 0x1013.
                        var on = bit / 8 < mask.Bytes.Length && (mask.Bytes[bit / 8] & (1 << (bit % 8))) != 0;
                        writer.Live.SetUiEffect((uint)(0x1001 + 2 * bit), on);
                    }
                }
                // A missing value defaults to 1, so this is on unless it is stored as 0.
                writer.Live.SetDragFullWindows(Int(reader, Desktop, "DragFullWindows", 1) != 0);
                writer.Live.BroadcastSettingChange("WindowMetrics");
                break;
            case PostAction.FlushDnsCache:
                writer.Dns.FlushCache();
                break;
            case PostAction.RefreshShell:
                writer.Live.RefreshShell();
                break;
            case PostAction.RefreshWallpaper:
                // Any non-string value leaves the wallpaper untouched.
                if (reader.Registry.Read(Desktop, "Wallpaper").Value is RegistryValue.Str wp)
                    writer.Live.SetWallpaper(wp.Value);
                break;
            case PostAction.RefreshAccessibilityShortcuts:
                foreach (var (shortcut, key) in AccessibilityFlags)
                    if (RegistryFlagsChange.Number(reader.Registry.Read(key, "Flags").Value) is { } flags)
                        writer.Live.SetAccessibilityShortcut(shortcut, (flags & 0x4) != 0);
                break;
        }
    }
}
