/*
 * Holds the fixed wording shown before any Extreme tweak is applied: a title, an intro paragraph,
 * a longer guide split into headed sections, and a short list of lines for the confirmation
 * dialog. GuideSection pairs one heading with its lines, and Sections lists them in reading order.
 * The last section is built from WhyNotHeading and WhyNot, so the list of refused changes can be
 * shown on its own and also ends the guide. Static property initializers run in the order they are
 * written, so WhyNot is filled before Sections reads it; moving Sections above WhyNot would give
 * that last section null lines. Nothing here is computed at run time, and callers only read these
 * values.
 */
using System.Collections.Generic;

namespace GarteVia.Core.Tweaks;

/// <summary>One heading and its lines - a guide is a list of these.</summary>
public sealed record GuideSection(string Heading, IReadOnlyList<string> Lines);

/// <summary>What to read before applying an Extreme tweak, and what is never done.</summary>
public static class ExtremeGuide
{
    /// <summary>
    /// Being a const, this string is copied into every assembly that reads it when that assembly is
    /// built, so a change here reaches other projects only after they are rebuilt too.
    /// </summary>
    public const string Title = "Extreme tweaks — read first";

    /// <summary>
    /// The promise here that each tweak is backed up and can be undone is repeated in the "How we
    /// keep it reversible" section and in DialogLines' last line, so a change to that promise means
    /// editing all three together.
    /// </summary>
    public const string Intro = "Extreme tweaks switch off protections Windows turns on for good reasons, or change how the whole PC keeps time. Most players gain nothing measurable from them. They're here because people ask for them, and doing them through Combo's Tweaks is safer than a random script: every one is backed up and can be undone exactly.";

    /// <summary>
    /// The final entry of Sections uses this same constant as its heading, so renaming it here also
    /// renames that section of the guide.
    /// </summary>
    public const string WhyNotHeading = "Why we don't do this";

    /// <summary>The changes that are refused outright, each with its reason.</summary>
    public static IReadOnlyList<string> WhyNot { get; } =
    [
        "Turning off Microsoft Defender: it's your antivirus. Games don't run faster without it, and a PC without protection is easy to infect.",
        "Turning off SmartScreen: it warns you before you run unknown downloads and visit known scam sites, and costs nothing while you play.",
        "Turning off the firewall: it blocks other devices from reaching your PC's services. Games open the ports they need by themselves.",
        "Turning off UAC: every program would run with full control of your PC, including anything harmful you download by mistake.",
        "Turning off ASLR, Control Flow Guard or other exploit protections: they stop whole kinds of attacks, cost almost nothing, and some anti-cheat requires them.",
        "Turning off DMA remapping (Kernel DMA Protection): it stops devices reading memory they shouldn't, and nobody has measured a gain from removing it.",
        "Turning off the Windows hypervisor on its own: WSL, Windows Sandbox and Memory Integrity stop working, and anti-cheat such as Vanguard and FACEIT can refuse to start.",
        "Turning off the graphics card's overheating limits (thermal throttling): they're what keeps the card from damaging itself.",
        "Turning off the graphics driver's watchdog (TDR) or crash handling: a stuck driver would freeze the whole PC instead of recovering.",
        "Turning off Windows Update for good: security fixes stop. Combo's Tweaks uses Windows' own pause instead, at most 5 weeks, and updates resume by themselves.",
        "An \"aggressive\" services preset: those break the Microsoft Store, Windows Security, Bluetooth or Xbox. Our one preset leaves all of them working.",
        "Modified or unsigned drivers: they skip the checks that keep drivers safe and stable, and can stop Windows from starting.",
        "Writing BIOS settings from Windows: a wrong value can stop the PC from starting. The BIOS guide shows where each setting is, and you change it yourself.",
    ];

    /// <summary>The guide itself, in reading order.</summary>
    public static IReadOnlyList<GuideSection> Sections { get; } =
    [
        new GuideSection("Your PC is easier to attack",
        [
            "A few Extreme tweaks lower a protection Windows turns on, such as Memory Integrity, which blocks a kind of malware attack.",
            "With it off, a bad download or a malicious website has an easier job. Windows Security will show warnings.",
        ]),
        new GuideSection("Games may refuse to start",
        [
            "Anti-cheat systems such as Vanguard (Valorant), FACEIT and some EasyAntiCheat games check these protections.",
            "If one is off, the game may not start until you undo the tweak and restart.",
        ]),
        new GuideSection("Timing changes can make things worse",
        [
            "Changing the PC's clock source (HPET, useplatformclock) or disabling system devices can add stutter on some PCs.",
            "Results differ from PC to PC: measure before and after, and undo if it isn't better.",
        ]),
        new GuideSection("How we keep it reversible",
        [
            "Nothing Extreme is ever in a profile or Quick Optimise, and nothing is on by default.",
            "A restore point is made first, and the original value of every setting is saved before it's changed.",
            "You must type I UNDERSTAND to apply each one. Undo always works, even with this setting turned off.",
            "Test Extreme tweaks in a virtual machine or on a PC you can afford to fix first.",
        ]),
        new GuideSection(WhyNotHeading, WhyNot),
    ];

    /// <summary>The short version shown in the confirmation dialog.</summary>
    public static IReadOnlyList<string> DialogLines { get; } =
    [
        "Your PC can become easier to infect with malware.",
        "Some games' anti-cheat (Vanguard, FACEIT, EasyAntiCheat) may refuse to start.",
        "Some changes can add stutter or make no difference at all.",
        "Each Extreme tweak still asks you to type I UNDERSTAND, makes a restore point first, and can be undone.",
    ];
}
