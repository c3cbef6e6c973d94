namespace GarteVia.Core.Tweaks;

/// <summary>
/// One thing the app will never do on this PC, with the reason why.
/// </summary>
/// <param name="Item">What it is, as a player would recognise it.</param>
/// <param name="Reason">
/// Plain sentence on why it's excluded: what it trades away, and whether there's a measurable gain
/// behind it at all.
/// </param>
/// <param name="SeeAlsoTweakId">
/// A related tweak the row can point to, or null when there's no such tweak.
/// </param>
public sealed record NeverIncludeItem(string Item, string Reason, string? SeeAlsoTweakId = null);

/// <summary>
/// Plain lists only (names and reasons, nothing runnable): "Not doing" item names and why,
/// and network myths.
/// </summary>
public static class NeverInclude
{
    /// <summary>
    /// Explains why Memory Integrity/VBS off and Disable dynamic tick aren't offered yet.
    /// </summary>
    public const string ProtectionsWeLetYouReduce
        = "Memory Integrity/VBS off and Disable dynamic tick aren't offered yet. They change how Windows "
          + "starts, so they'll come only after we've tested that each one can be undone from Safe Mode "
          + "too. Even then they'll be opt-in High-risk tweaks only: never in any profile, Quick Optimise "
          + "or CLI profile, and each with its own confirmation.";

    /// <summary>Things the app never does, each with its reason.</summary>
    public static IReadOnlyList<NeverIncludeItem> Items { get; } =
    [
        new("Disabling Windows Defender, SmartScreen, Windows Update (for good), UAC or the firewall",
            "They are your protection, and updates carry security fixes. Updates can only be paused, "
            + "Windows' own way, for up to 5 weeks."),
        new("Turning off ASLR, Control Flow Guard or other exploit protections",
            "They stop whole kinds of attacks for almost no cost, and some anti-cheat requires them."),
        new("Removing the graphics card's thermal limits or the driver's watchdog",
            "They stop overheating damage and turn driver hangs into a recovery instead of a frozen PC."),
        new("Installing modified drivers or writing BIOS settings from Windows",
            "Either can stop the PC from starting. The BIOS guide shows where each setting is so you can change it yourself."),
        new("Disabling CPU security mitigations (Spectre/Meltdown overrides)",
            "Reopens known attacks for tiny gains."),
        new("Turning off driver signature enforcement",
            "Lets unsigned kernel code load; anti-cheat refuses to run."),
        new("Deleting System32 or WinSxS files",
            "Breaks Windows and updates. (The Cleaner can clear Prefetch as an opt-in Moderate item; it only makes launches slower for a while.)"),
        new("Registry \"cleaners\"", "No measurable benefit, real risk of breakage."),
        new("Mass-disabling services", "Breaks features unpredictably."),
        new("Disabling the page file", "Causes crashes when RAM fills up."),
        new("Timer-resolution services and scheduled tasks",
            "Games already request what they need; keeping the timer fine all the time wastes power."),
        new("HPET / useplatformclock, useplatformtick and tscsyncpolicy (bcdedit)",
            "Changes how Windows keeps time for the whole PC; can raise latency or cause stutter. The "
            + "engine refuses these boot settings.",
            SeeAlsoTweakId: "high.dynamic-tick-off"),
        new("\"0.496 ms\" / forced 0.5 ms timer tools",
            "Chase a number below what games use; measured gains are within noise."),
        new("Overclocking or voltage changes", "Hardware risk; belongs in BIOS/vendor tools."),
        new("Editing game files or bypassing anti-cheat",
            "Can get you banned; we only edit the settings file the game's own menu writes."),
        new("Downloading and running unknown files",
            "We only download checked files: our own signed updates, one pinned version of Intel's "
            + "PresentMon for Measure FPS, and makers' signed installers on the Resources page, which "
            + "run only when you press Run installer."),
        new("Changing a game's process priority or CPU affinity",
            "Means touching the game process, which anti-cheat watches."),
    ];

    /// <summary>Network "fixes" that are myths and are never offered.</summary>
    public static IReadOnlyList<string> NetworkMyths { get; } =
    [
        "Turning off TCP auto-tuning",
        "The QoS \"20% reserved bandwidth\" myth",
        "Disabling IPv6",
        "netsh int ip reset (wipes static IP and DNS settings)",
        "MTU / \"TCP optimiser\" registry packs",
        "\"Nagle off helps Fortnite/Valorant\" (they use UDP)",
        "\"DNS lowers game ping\"",
    ];
}
