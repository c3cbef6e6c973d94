/*
 * Describes tools that open a page or only read information as immutable records, and lists them
 * in a fixed catalog. ToolInfo is a positional record that redeclares all six of its properties
 * with init accessors, each seeded from the constructor parameter of the same name, so every
 * property can carry its own doc comment. ToolCatalog.Items builds the entries once, before it is
 * first read, in the order shown. Each entry's Impact text is a literal or TweakText's Display of
 * Impact.Situational.
 */
using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// A tool that isn't a tweak: something that opens a page (like Check for updates) or only checks an official
/// website, without changing any setting. The Catalog page shows these as clickable cards under their
/// category, on the same grid as the tweaks, with no switch or Apply.
/// </summary>
public sealed record ToolInfo(string Name, string Where, Risk Risk, string Impact, string WhatItDoes, string HowItEnds)
{
    /// <summary>
    /// Declaring the property with init and initialising it from the matching positional parameter
    /// replaces the one the record would otherwise synthesise. Construction, deconstruction, value
    /// equality and with-expressions still work as they would for any record.
    /// </summary>
    public string Name { get; init; } = Name;

    /// <summary>The page the button opens (navigation path), next to the button, like a tweak's "Page / Tab".</summary>
    public string Where { get; init; } = Where;

    /// <summary>
    /// TweakText.Display(Risk) turns this into the enum member's name. In ToolCatalog every entry
    /// is Risk.Safe except Timer Resolution mode, which is Risk.Moderate.
    /// </summary>
    public Risk Risk { get; init; } = Risk;

    /// <summary>
    /// How big the effect is: benchmarks or a lot of use-time for tweaks, or a factual line for tools
    /// (read-only: "None (read-only)"; what a tool does involve: "Situational").
    /// </summary>
    public string Impact { get; init; } = Impact;

    /// <summary>Shown under "What it does".</summary>
    public string WhatItDoes { get; init; } = WhatItDoes;

    /// <summary>Shown under the undo heading, for example "Changes nothing." or "It closes when you are done.".</summary>
    public string HowItEnds { get; init; } = HowItEnds;
}

/// <summary>
/// Kept apart from TweakCatalog.All because these entries are ToolInfo records rather than ITweak,
/// so they carry only the text a card shows, with no flags or apply and undo members. Inside this
/// class, Impact names the enum type, because the ToolInfo property of that name is not in scope
/// here.
/// </summary>
public static class ToolCatalog
{
    /// <summary>
    /// Arguments follow the record's positional order: Name, Where, Risk, Impact, WhatItDoes,
    /// HowItEnds. Four entries point at Advanced › Timer Resolution, one of them with a "(Windows
    /// 11)" suffix. Two point at FPS Limiter, and one each points at the Hardware, BIOS guide and
    /// Game Boost pages. Four Impact values are "None (read-only)" and four are
    /// Impact.Situational.Display(), which yields "Situational". BIOS guide uses its own longer
    /// Situational line.
    /// </summary>
    public static IReadOnlyList<ToolInfo> Items { get; } =
    [
        new("Timer Precision Test", "Advanced › Timer Resolution", Risk.Safe,
            "None (read-only)",
            "Reads the timer resolution (NtQueryTimerResolution) and times 500 × Sleep(1) inside Combo's Tweaks, with a saved \"Before\" to compare. Also `--timer-test`.",
            "Changes nothing."),

        new("Measure sleep", "Advanced › Timer Resolution", Risk.Safe,
            "None (read-only)",
            "Asks Windows for each preset (0.500, 0.501, 0.503, 0.504, 0.506 and 0.507 ms) inside Combo's Tweaks only, times Sleep(1) 300 times with each, and fills in a row per value (Sleep and its delta from 1 ms); the lowest average + jitter is marked best and becomes the recommended preset. The live current, max and min resolution are shown above it.",
            "Changes nothing; the hold you had is put back."),

        new("Set timer resolution (hold while Combo's Tweaks is open)", "Advanced › Timer Resolution", Risk.Safe,
            TweakText.Display(Impact.Situational),
            "Apply asks Windows for the picked preset (0.500–0.507 ms) for Combo's Tweaks' own process only (NtSetTimerResolution). Since Windows 10 version 2004 other programs aren't affected, unless Global timer resolution requests is on (Windows 11): its box turns that on, and the tray box adds input.timer-hold-at-startup, both through the engine with one confirmation and a backup.",
            "Released by Release, by closing the app (Windows also drops it after a crash) and by Undo everything; Release also removes the tray startup entry. The hold itself isn't saved anywhere and starts Off; it adds no service, task or startup entry."),

        new("Timer Resolution mode", "Advanced › Timer Resolution (Windows 11)", Risk.Moderate,
            TweakText.Display(Impact.Situational),
            "One button, one confirmation: tests 0.500, 0.504, 0.507 and 0.510 ms with Sleep(1) and holds the one with the lowest average + jitter (results table shown); turns on Global timer resolution requests (restart needed); optionally adds the per-user startup entry that starts Combo's Tweaks minimised to the tray, without admin rights, to keep holding the timer (input.timer-hold-at-startup). Nothing is downloaded or bundled; no service, scheduled task or driver. Gains are small (often under 1 ms) and vary by game; Reflex On + Boost matters more.",
            "Turn it all off (or Undo everything / `--revert-all`) undoes Global timer resolution requests and the startup entry from their backups, releases the hold and closes a running tray copy."),

        new("Why is my FPS stuck at X?", "FPS Limiter", Risk.Safe,
            "None (read-only)",
            "Lists the caps that are active now: the main monitor's refresh rate, NVIDIA Max Frame Rate (global and every game profile you set), NVIDIA forced V-Sync, Fortnite's and CS2's files.",
            "Changes nothing."),

        new("Frame cap steps for AMD, Intel and Apex Legends", "FPS Limiter", Risk.Safe,
            TweakText.Display(Impact.Situational),
            "Step-by-step instructions where no official, safe API can be used (AMD Software, Intel Graphics Software, Apex's +fps_max launch option).",
            "Combo's Tweaks changes nothing; you follow the steps."),

        new("Your hardware (graphics, processor, memory, drives)", "Hardware › GPU, CPU, RAM, Storage", Risk.Safe,
            "None (read-only)",
            "Shows what Windows reports (WMI, no serial numbers): graphics card and driver, monitor refresh rate, processor and motherboard, memory sticks with their speed now and rated speed (also read from the part number), drives and free space, TRIM. Honest tips with a step-by-step guide where one helps: memory below its rated speed → turn on EXPO/XMP in the BIOS; one stick → dual channel; 60 Hz monitor; nearly full system drive; Windows on a hard disk.",
            "Changes nothing. Every tip is something you do yourself (often in the BIOS)."),

        new("BIOS guide", "BIOS guide page", Risk.Safe,
            "Situational (the settings you change yourself)",
            "Shows your motherboard, BIOS version and date, start-up mode (UEFI or legacy) and Secure Boot, and where the memory profile (EXPO/XMP), Resizable BAR and Secure Boot/TPM settings are on your board's brand (ASUS, MSI, Gigabyte, ASRock, Dell, HP, Lenovo, or the usual names). \"Restart to BIOS\" (UEFI PCs only) asks first, warns about BitLocker, then runs shutdown /r /fw.",
            "Combo's Tweaks never changes BIOS settings. Restart to BIOS only restarts the PC; you choose what to change, or exit without saving."),

        new("Game Boost", "Game Boost page", Risk.Safe,
            TweakText.Display(Impact.Situational),
            "For one gaming session, nothing ticked by default (what you tick is remembered): asks the programs you tick to close (the same message as their X button; they can ask to save, nothing is forced), turns on the Ultimate Performance plan and/or Pause notifications through the engine (backup first; options already on are left alone), and can hold a 0.5 ms timer while the app is open. Windows' own programs, anti-cheat, Combo's Tweaks and programs it can't identify are never listed. Optional, off by default: Start automatically when a chosen game opens (a game found on this PC, Fortnite first, or a program you choose), checked every 5 seconds only while Combo's Tweaks is open (no service); started that way it never closes the game, applies only options that don't ask first, and leaves the rest for when you start it yourself.",
            "End Game Boost undoes exactly the tweaks it turned on, releases the timer and (if ticked) reopens the closed programs as you, not as administrator. Started by a game, it ends the same way when that game closes. It's remembered if the app closes, so End still works later; Undo everything also undoes its tweaks."),
    ];
}
