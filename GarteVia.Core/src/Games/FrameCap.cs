using System.Globalization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Games;

/// <summary>
/// A frame cap: an FPS value from <see cref="Min"/> to <see cref="Max"/>, or 0 for Unlimited.
/// </summary>
public static class FrameCap
{
    public const int Min = 20;
    public const int Max = 1000;

    public static bool IsValid(int fps) => fps is 0 || fps is >= Min and <= Max;

    /// <summary>Just under the display's refresh rate: 97% of it, and never equal to it.</summary>
    public static int SyncSafe(double refreshHz) =>
        Math.Clamp(Math.Min((int)Math.Round(refreshHz * 0.97, MidpointRounding.AwayFromZero),
            (int)Math.Ceiling(refreshHz) - 1), Min, Max);

    /// <summary>Exactly the refresh rate: the synced cap as most people read it. On 60Hz this is 60.</summary>
    public static int MatchRefresh(double refreshHz) =>
        Math.Clamp((int)Math.Round(refreshHz, MidpointRounding.AwayFromZero), Min, Max);

    /// <param name="refreshHz">The display's primary refresh rate.</param>
    /// <param name="custom">The text box's value, used for Custom.</param>
    public static int For(CapPreset preset, double refreshHz, int custom) => preset switch
    {
        CapPreset.SyncSafe => SyncSafe(refreshHz),
        CapPreset.MatchRefresh => MatchRefresh(refreshHz),
        CapPreset.Unlimited => 0,
        _ => custom,
    };

    public static string Text(int fps) => fps is 0 ? Loc.T("Unlimited") : fps.ToString(CultureInfo.InvariantCulture) + " FPS";

    /// <summary>
    /// Reads a cap: "unlimited" or "off" as 0, or a valid number.
    /// </summary>
    public static bool TryParse(string? text, out int fps)
    {
        fps = 0;
        var candidate = text?.Trim();
        return string.Equals(candidate, "unlimited", StringComparison.OrdinalIgnoreCase)
               || string.Equals(candidate, "off", StringComparison.OrdinalIgnoreCase)
               || (int.TryParse(candidate, NumberStyles.None, CultureInfo.InvariantCulture, out fps) && IsValid(fps));
    }
}
