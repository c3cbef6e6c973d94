namespace GarteVia.Core.Machine;

using GarteVia.Core.Localization;

/// <summary>
/// One connected display, as the OS sees it now.
/// <see cref="RefreshHz"/> is the CURRENT refresh rate; <see cref="MaxRefreshHz"/> (when known) is the ceiling
/// the panel supports. null when the OS can't say.
/// </summary>
public sealed record MonitorInfo(string Name, int Width, int Height, double RefreshHz, bool IsMain, double? MaxRefreshHz = null)
{
    /// <summary>
    /// Whole rates print without decimals and fractions keep at most two, so 60 gives "60 Hz" and
    /// 59.94 gives "59.94 Hz". Invariant culture keeps the dot.
    /// </summary>
    public string RefreshText => Loc.T($"{RefreshHz.ToString(RefreshHz % 1 == 0 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture)} Hz");
    /// <summary>
    /// Only the main-display summary goes through Loc.T.
    /// </summary>
    public string Summary => IsMain ? Loc.T($"{Name} · {Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}×{Height.ToString(System.Globalization.CultureInfo.InvariantCulture)} · {RefreshText} · main") : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Name} · {Width}×{Height} · {RefreshText}");
}
