using System.Globalization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Crosshair;

/// <summary>
/// A gesture as stored and compared; two hotkeys are equal exactly when both fields match, so
/// Ctrl+A and "Control+a" parse to the same value.
/// </summary>
public readonly record struct CrosshairHotkey(uint Modifiers, uint Key)
{
    // MOD_* constants in the exact form Windows' RegisterHotKey expects; any other value of
    // `Modifiers` is undefined on that API, so it stays strictly within these four.
    public const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Win = 0x8;

    private const uint VkF4 = 0x73, VkF12 = 0x7B, VkDelete = 0x2E, VkSpace = 0x20, VkH = 0x48;

    // `default` zeroes both fields, but that's "nothing chosen" rather than a usable gesture
    // (see Problem below). Anything that needs a real hotkey to fall back to uses this instead.
    public static CrosshairHotkey Default { get; } = new(0, 0x77); // F8

    /// <summary>
    /// Only keys named here can be parsed, shown or pass Problem; any other Key reads as "?" and is
    /// NotOffered.
    /// </summary>
    private static readonly Dictionary<uint, string> Names = BuildNames();

    // Longest name first, so "Num 0" wins over "0" when reading a saved hotkey back.
    private static readonly KeyValuePair<uint, string>[] ByLength =
        Names.OrderByDescending(static p => p.Value.Length).ToArray();

    private static Dictionary<uint, string> BuildNames()
    {
        var names = new Dictionary<uint, string>();

        for (var i = 0; i < 24; i++)
            names[(uint)(0x70 + i)] = "F" + (i + 1).ToString(CultureInfo.InvariantCulture); // VK_F1...VK_F24

        for (var c = 'A'; c <= 'Z'; c++) names[c] = c.ToString(); // VK_A...VK_Z
        for (var c = '0'; c <= '9'; c++)
        {
            names[(uint)c] = c.ToString(); // The number row
            // The number pad's digit keys sit at 0x60 plus the digit, so '7' gives 0x67 named "Num
            // 7".
            names[(uint)(0x60 + (c - '0'))] = $"Num {c}"; // The numeric pad
        }

        names[0x2D] = "Insert";   names[VkDelete] = "Delete";
        names[0x24] = "Home";     names[0x23] = "End";
        names[0x21] = "Page Up";  names[0x22] = "Page Down";
        names[0x13] = "Pause";    names[0x91] = "Scroll Lock";
        names[VkSpace] = "Space";
        names[0x26] = "Up"; names[0x28] = "Down"; names[0x25] = "Left"; names[0x27] = "Right";
        names[0x6A] = "Num *"; names[0x6B] = "Num +"; names[0x6D] = "Num -"; names[0x6E] = "Num ."; names[0x6F] = "Num /";
        return names;
    }

    public string Text
    {
        get
        {
            var parts = new List<string>(4);
            // Fixed order Ctrl, Alt, Shift whatever bits were set, so Parse reads back what Text
            // writes.
            if ((Modifiers & Control) != 0) parts.Add("Ctrl");
            if ((Modifiers & Alt) != 0) parts.Add("Alt");
            if ((Modifiers & Shift) != 0) parts.Add("Shift");
            parts.Add(Names.TryGetValue(Key, out var name) ? name : "?");
            return string.Join('+', parts);
        }
    }

    public override string ToString() => Text;

    // Keys that waste no letter: the function keys, Pause, Scroll Lock, and Insert, Home, End
    // and Page Up/Down.
    private static readonly HashSet<uint> FineAlone =
        [.. Enumerable.Range(0x70, 24).Select(static k => (uint)k), 0x2D, 0x24, 0x23, 0x21, 0x22,
         0x13, 0x91];

    /// <summary>Why this gesture can't be used (or <see cref="CrosshairHotkeyProblem.None"/>).</summary>
    public CrosshairHotkeyProblem Problem
    {
        get
        {
            // Checked before the other bits so a Win gesture reports WindowsKey rather than
            // NotOffered.
            if ((Modifiers & Win) != 0) return CrosshairHotkeyProblem.WindowsKey;
            if (!Names.ContainsKey(Key) || (Modifiers & ~(Alt | Control | Shift)) != 0) return CrosshairHotkeyProblem.NotOffered;

            var ctrl = (Modifiers & Control) != 0;
            var alt = (Modifiers & Alt) != 0;
            if (Key == VkF12 && Modifiers == 0               // F12: the Windows debugger hotkey
                || (Key == VkF4 && alt && !ctrl)             // Alt+F4: close window
                || (Key == VkSpace && alt && !ctrl)          // Alt+Space: the window menu
                || (Key == VkDelete && ctrl && alt))         // Ctrl+Alt+Delete: the security screen
                return CrosshairHotkeyProblem.Reserved;

            // Ctrl+Alt+H is the one typing key allowed without Shift.
            if (FineAlone.Contains(Key) || (Key == VkH && Modifiers == (Control | Alt)))  return CrosshairHotkeyProblem.None;

            // Any other key needs Shift together with exactly one of Ctrl and Alt.
            return (Modifiers & Shift) == 0 || ctrl == alt
                ? CrosshairHotkeyProblem.TypingKey
                : CrosshairHotkeyProblem.None;
        }
    }

    public bool IsUsable => Problem == CrosshairHotkeyProblem.None;

    /// <summary>The gesture <paramref name="text"/> names, or null when it isn't one we offer.</summary>
    public static CrosshairHotkey? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        foreach (var (key, name) in ByLength)
        {
            // Case-insensitive, so "ctrl+num 5" matches; the first name in ByLength that fits
            // wins.
            if (!s.EndsWith(name, StringComparison.OrdinalIgnoreCase)) continue;

            var before = s[..^name.Length].TrimEnd();
            // Rejects a name glued to other text, such as "XA" ending in "A".
            if (before.Length > 0 && !before.EndsWith('+')) continue;

            uint modifiers = 0;
            foreach (var token in before.TrimEnd('+')
                                        .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var bit = token.ToUpperInvariant() switch
                {
                    "CTRL" or "CONTROL" => Control,
                    "ALT" => Alt,
                    "SHIFT" => Shift,
                    _ => 0u,
                };
                // An unknown word or a repeated modifier like "Ctrl+Ctrl+A" refuses the whole
                // string.
                if (bit == 0 || (modifiers & bit) != 0) return null;
                modifiers |= bit;
            }

            var hotkey = new CrosshairHotkey(modifiers, key);
            // A well-formed but unusable gesture, such as plain "A", parses to null too.
            return hotkey.IsUsable ? hotkey : null;
        }

        return null;
    }

    /// <summary>Like <see cref="Parse"/>, but an empty or rejected string is <see cref="Default"/>.</summary>
    public static CrosshairHotkey From(string? keys) => Parse(keys) ?? Default;
}
