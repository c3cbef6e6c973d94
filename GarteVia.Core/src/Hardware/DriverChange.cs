using System.Globalization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using static GarteVia.Core.Localization.Loc;

namespace GarteVia.Core.Hardware;

/// <summary>
/// Decides when a graphics driver change has invalidated what is applied. A driver install can
/// reset the state a GPU tweak changed while the recorded status still says applied.
/// </summary>
public static class DriverChange
{
    /// <summary>True when the tweak has an undo, was changed back outside the app, is not retired, is marked to be redone after a driver update, and has no choice.</summary>
    public static bool NeedsRedo(ITweak tweak, TweakStatusKind status, bool hasUndo)
    {
        // Every condition must hold, so a tweak with a choice or without an undo is never offered
        // for a redo, whatever its status.
        ArgumentNullException.ThrowIfNull(tweak);
        return hasUndo
            && !RetiredTweaks.IsRetired(tweak)
            && tweak.Warnings.HasFlag(TweakWarnings.RedoAfterDriverUpdate)
            && tweak.Choice is null
            && status is TweakStatusKind.ChangedOutsideApp;
    }

    /// <summary>True when the tweak sits on the GPU, potato graphics, or MSI tab.</summary>
    public static bool IsGraphicsTweak(ITweak tweak)
    {
        ArgumentNullException.ThrowIfNull(tweak);
        return tweak.Tab is TweakTab.HardwareGpu or TweakTab.HardwarePotato or TweakTab.AdvancedMsi;
    }

    /// <summary>The notice shown after a driver install, naming the affected tweaks.</summary>
    public static string Message(IReadOnlyList<string> tweakNames, string? driver)
    {
        ArgumentNullException.ThrowIfNull(tweakNames);
        // Each name is quoted through the translator so the quote marks can follow the language.
        string Quoted(string name) => T($"\"{name}\"");
        // Zero names give an empty list, so the notice still reads but names nothing; two or more
        // join with commas and a final "and", e.g. "A", "B" and "C".
        string list = tweakNames.Count switch
        {
            0 => string.Empty,
            1 => Quoted(tweakNames[0]),
            _ => T($"{string.Join(", ", tweakNames.Take(tweakNames.Count - 1).Select(Quoted))} and {Quoted(tweakNames[^1])}"),
        };
        // The count picks the singular or plural sentence; without a known driver the notice
        // speaks of a graphics driver install in general.
        return driver is null
            ? T(tweakNames.Count,
                $"A graphics driver install usually removes this tweak's setting, and {list} is no longer in effect. Re-apply it, or undo it to clear its backup.",
                $"A graphics driver install usually removes these tweaks' settings, and {list} are no longer in effect. Re-apply them, or undo them to clear their backups.")
            : T(tweakNames.Count,
                $"Installing {driver} usually removes this tweak's setting, and {list} is no longer in effect. Re-apply it, or undo it to clear its backup.",
                $"Installing {driver} usually removes these tweaks' settings, and {list} are no longer in effect. Re-apply them, or undo them to clear their backups.");
    }

    /// <summary>The installed NVIDIA driver as it is written, "NVIDIA driver 595.97", from the first physical NVIDIA adapter; null when there is none.</summary>
    public static string? DriverText(SystemInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // Only the first physical NVIDIA adapter is read, so a second card's driver never shows
        // here.
        string? raw = system.Gpus.FirstOrDefault(g => g.Vendor == GpuVendor.Nvidia && g.IsPhysical)?.DriverVersion;
        // A version that does not decode is shown as it was read rather than dropped.
        return raw is { Length: > 0 } ? "NVIDIA driver " + (NvidiaVersion(raw) ?? raw) : null;
    }

    /// <summary>
    /// The GeForce version a Win32 driver version decodes to, or null when it does not have that shape:
    /// its last five digits written <c>XXX.XX</c>. 32.0.15.9759 is 597.59.
    /// </summary>
    public static string? NvidiaVersion(string? driverVersion)
    {
        string[]? parts = driverVersion?.Split('.');
        // The version needs exactly four parts, a third part of digits and a fourth of exactly
        // four digits; any other shape yields null.
        if (parts is not [_, _, { Length: > 0 } major, { Length: 4 } minor]
            || !major.All(char.IsAsciiDigit) || !minor.All(char.IsAsciiDigit)) return null;
        // Only the last digit of the third part counts: 15 and 9759 give "59759".
        string encoded = major[^1] + minor;
        // Parsing the first three digits drops leading zeros, so "01234" becomes 12.34, and the
        // result never depends on the current culture.
        return string.Create(CultureInfo.InvariantCulture, $"{int.Parse(encoded[..3], CultureInfo.InvariantCulture)}.{encoded[3..]}");
    }
}
