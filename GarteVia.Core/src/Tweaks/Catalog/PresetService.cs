namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// One service that a services preset may switch, with what turning it off costs
/// (the user reads these in the preset's picker).
/// </summary>
/// <param name="Optional">
/// Switched only when the user ticks it in a Custom pick; the Basic preset leaves it alone.
/// </param>
/// <param name="DesktopOnly">Meant for desktop PCs; skipped on laptops.</param>
/// <param name="Noticeable">The loss shows up in daily use.</param>
public sealed record PresetService(
    string Name,
    string DisplayName,
    uint Start,
    string Loses,
    string Advice,
    bool Optional = false,
    bool DesktopOnly = false,
    bool Noticeable = false)
{
    /// <summary>What the picker shows for the switch: the start type name.</summary>
    public string StartText => Start == ServiceStart.Manual ? "Manual" : "Disabled";
}
