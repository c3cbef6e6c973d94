namespace GarteVia.Core.Profiles;

/// <param name="Id">Stable id, also usable on the command line (<c>apply balanced</c>).</param>
/// <param name="Name">Shown in the UI: "Balanced".</param>
/// <param name="Description">Shown under the name.</param>
public sealed record ProfileInfo(string Id, string Name, string Description);

/// <summary>
/// The built-in profiles, lightest first. A profile is resolved against
/// the real catalogue; these never contain tweak lists of their own.
/// </summary>
public static class BuiltInProfiles
{
    /// <summary>
    /// Listed from lightest to heaviest, and the UI shows them in this order. Each Id is what the
    /// command line takes, so changing one breaks scripts that name it. Descriptions must keep
    /// matching what the engine actually selects for each profile, because this list holds no
    /// tweaks itself.
    /// </summary>
    public static IReadOnlyList<ProfileInfo> All { get; } =
    [
        new("quick-optimise", "Quick Optimise",
            "Picked for this PC: Safe tweaks that suit its hardware, each with its reason. Personal choices stay off until you tick them."),
        new("balanced", "Balanced", "Safe tweaks only."),
        new("laptop-safe", "Laptop Safe", "Safe tweaks, but no Ultimate Performance plan, core parking or power throttling changes."),
        new("competitive-desktop", "Competitive (Desktop)",
            "All Safe tweaks plus Moderate network and input tweaks. Never High-risk tweaks."),
    ];
}
