/*
 * Turns the tweak enums Impact, TweakBenefit, Risk, Confidence, TweakWarnings and TweakCategory
 * into fixed English UI text through extension methods. Each switch maps the known members to
 * literals and falls back to the enum's own name. The exceptions are Explain(TweakBenefit), which
 * falls back to an empty string, and both Confidence methods, which treat every other value as not
 * measured. ImpactLabel combines two of these mappings: a NotForFps tweak that has a Benefit shows
 * the benefit's label instead. Chips adds one string per set warning flag, in a fixed order.
 */
namespace GarteVia.Core.Tweaks;

public static class TweakText
{
    /// <summary>
    /// For example, Impact.Situational gives "Situational", which ToolCatalog stores as a tool's
    /// Impact text. An undefined value such as (Impact)99 falls through to ToString() and shows
    /// "99".
    /// </summary>
    public static string Display(this Impact impact) => impact switch
    {
        Impact.Noticeable => "Noticeable",
        Impact.Small => "Small",
        Impact.Situational => "Situational",
        Impact.NotForFps => "Not for FPS",
        Impact.NoMeasuredGain => "No measured gain",
        _ => impact.ToString(),
    };

    /// <summary>A tweak's label uses its <see cref="TweakBenefit"/> instead, when it has one: "Not for FPS" says what the tweak skips, while the benefit says what it actually does (or "Privacy", when there's nothing visible).</summary>
    public static string ImpactLabel(this ITweak tweak) =>
        tweak.Impact == Impact.NotForFps && tweak.Benefit is { } benefit
            ? benefit.Display()
            : tweak.Impact.Display();

    /// <summary>
    /// Title-case label that ImpactLabel shows in place of "Not for FPS". For example, a NotForFps
    /// tweak with Benefit LessTracking is labelled "Less tracking".
    /// </summary>
    public static string Display(this TweakBenefit benefit) => benefit switch
    {
        TweakBenefit.LessTracking => "Less tracking",
        TweakBenefit.CleanerWindows => "Cleaner Windows",
        TweakBenefit.FewerBackgroundApps => "Fewer background apps",
        TweakBenefit.MoreDiskSpace => "More disk space",
        TweakBenefit.KeepsYourSettings => "Keeps your settings",
        TweakBenefit.SleepAndWakeControl => "Sleep & wake control",
        TweakBenefit.Security => "Security",
        TweakBenefit.FixesDeviceDropOuts => "Fixes device drop-outs",
        _ => benefit.ToString(),
    };

    /// <summary>
    /// Lower-case phrase form, so it can sit inside a sentence. Unknown members still fall back to
    /// the enum name in its original casing.
    /// </summary>
    public static string Purpose(this TweakBenefit benefit) => benefit switch
    {
        TweakBenefit.LessTracking => "less tracking",
        TweakBenefit.CleanerWindows => "a cleaner Windows",
        TweakBenefit.FewerBackgroundApps => "fewer background apps",
        TweakBenefit.MoreDiskSpace => "more disk space",
        TweakBenefit.KeepsYourSettings => "keeping your settings",
        TweakBenefit.SleepAndWakeControl => "sleep and wake control",
        TweakBenefit.Security => "security",
        TweakBenefit.FixesDeviceDropOuts => "fixing device drop-outs",
        _ => benefit.ToString(),
    };

    /// <summary>
    /// Full-sentence form. Unlike Display and Purpose, an unknown member yields an empty string
    /// rather than its name.
    /// </summary>
    public static string Explain(this TweakBenefit benefit) => benefit switch
    {
        TweakBenefit.LessTracking => "Windows and your apps send less about how you use them.",
        TweakBenefit.CleanerWindows => "A cleaner, less annoying Windows.",
        TweakBenefit.FewerBackgroundApps => "Fewer apps and services running in the background.",
        TweakBenefit.MoreDiskSpace => "More free space on your system drive.",
        TweakBenefit.KeepsYourSettings => "Windows stops changing or deleting what you set up yourself.",
        TweakBenefit.SleepAndWakeControl => "You decide when and how your PC sleeps.",
        TweakBenefit.Security => "Fewer ways in for other devices on your network.",
        TweakBenefit.FixesDeviceDropOuts => "Helps if a device drops out or is slow to wake.",
        _ => string.Empty,
    };

    /// <summary>
    /// There is no mapping, so the label is exactly the member name: Risk.Safe shows "Safe" and
    /// Risk.Moderate shows "Moderate". Renaming a member changes the text the user sees.
    /// </summary>
    public static string Display(this Risk risk) => risk.ToString();

    /// <summary>
    /// Only Documented and CommunityVerified have labels. Any other value, including a member added
    /// later, shows "Not measured yet".
    /// </summary>
    public static string Display(this Confidence confidence) => confidence switch
    {
        Confidence.Documented => "Documented",
        Confidence.CommunityVerified => "Community",
        _ => "Not measured yet",
    };

    /// <summary>
    /// Mirrors Display's three cases. A new Confidence member needs a case in both switches, or it
    /// falls into the "not measured" wording in each.
    /// </summary>
    public static string Explain(this Confidence confidence) => confidence switch
    {
        Confidence.Documented => "Microsoft or the hardware maker documents this setting.",
        Confidence.CommunityVerified => "A community finding we checked: Windows or the driver really reads this setting, or its effect was measured.",
        _ => "The setting is real, but its effect hasn't been measured yet.",
    };

    /// <summary>
    /// Chips shown in the tweak's own header.
    /// </summary>
    public static IReadOnlyList<string> Chips(this TweakWarnings warnings) =>
    [
        .. warnings.HasFlag(TweakWarnings.AntiCheat) ? new[] { "Anti-cheat warning" } : [],
        .. warnings.HasFlag(TweakWarnings.Security) ? new[] { "Security warning" } : [],
        .. warnings.HasFlag(TweakWarnings.RedoAfterDriverUpdate) ? new[] { "Redo after driver update" } : [],
        .. warnings.HasFlag(TweakWarnings.LaptopBattery) ? new[] { "Laptop: battery drain" } : [],
    ];

    /// <summary>
    /// Fixed English category names shown on the tweak pages.
    /// </summary>
    public static string Display(this TweakCategory category) => category switch
    {
        TweakCategory.Fps => "FPS",
        TweakCategory.InputDelay => "Input Delay",
        TweakCategory.NetworkPing => "Network & Ping",
        TweakCategory.Internet => "Internet",
        TweakCategory.HighRisk => "High risk",
        TweakCategory.Games => "Game Settings",
        TweakCategory.Startup => "Startup apps",
        TweakCategory.FpsLimiter => "FPS Limiter",
        TweakCategory.TimerTools => "Advanced › Timer Resolution",
        TweakCategory.General => "General",
        TweakCategory.NetworkTools => "Network tools",
        TweakCategory.Fixes => "Fixes",
        TweakCategory.HardwareTools => "Hardware › Potato graphics",
        _ => category.ToString(),
    };
}
