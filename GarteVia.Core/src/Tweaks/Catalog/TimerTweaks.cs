using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Startup;
using GarteVia.Core.Timing;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Startup tweak that keeps the finer Windows system timer held from sign-in, through a tray copy of
/// Combo's Tweaks.
/// </summary>
public sealed class TimerHoldAtStartupTweak : DeclarativeTweak
{
    /// <summary>
    /// The example puts the ms value before the bar and the path after it; the validator accepts
    /// only options TrayHoldCommand.ParseOption can read, so Describe never receives an unparsable
    /// value.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new (
        "Timer hold at startup", [], true,
        option => TrayHoldCommand.ParseOption(option) is not null,
        "Use 0.500–1.000 ms and the full path to GarteVia.exe, for example 0.504|C:\\Tools\\GarteVia.exe.");

    /// <summary>
    /// Shared static definition, as in the app startup tweak.
    /// </summary>
    public override TweakChoice Choice => ChoiceDefinition;

    /// <summary>
    /// Pins the one place this tweak writes: the timer hold startup entry.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => [ForbiddenTargets.OwnTimerHoldStartup];

    /// <summary>The single startup change this tweak describes.</summary>
    public static RegistryValueChange Change(double ms, string exePath) => new (
        StartupApps.UserRun, "GarteVia.TimerHold",
        new RegistryValue.Str(TrayHoldCommand.Build(ms, exePath)));

    /// <summary>
    /// The value name GarteVia.TimerHold differs from the plain GarteVia entry, so this entry and
    /// Start with Windows can both be set and each can be removed on its own.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // No parsed option: describe nothing rather than writing a half-built command.
        (double ms, string path)? parsed = TrayHoldCommand.ParseOption(context.Option);
        // Both the ms value and the path must come back from the parse before anything is written;
        // either one missing gives the empty list.
        return parsed is { } value ? [Change(value.ms, value.path)] : [];
    }
}

/// <summary>
/// Holds the startup timer tweak, which applies only on Windows 11.
/// </summary>
public static class TimerTweaks
{
    /// <summary>
    /// Startup tweak: add the per-user Run entry that restarts Combo's Tweaks in its tray with the held value, so
    /// the hold survives a reboot. Reverting removes the entry and quits the running tray copy.
    /// </summary>
    public static TimerHoldAtStartupTweak TimerHoldAtStartup { get; } =
        new TimerHoldAtStartupTweak
        {
            Id = TweakId.Parse("input.timer-hold-at-startup"),
            Source = new TweakSource(Confidence.UnverifiedGain,
                "Not set.", [
                    "https://learn.microsoft.com/en-us/windows/win32/setupapi/run-and-runonce-registry-keys",
                    "https://learn.microsoft.com/en-us/windows/win32/api/timeapi/nf-timeapi-timebeginperiod",
                ], "Windows 11"),
            Category = TweakCategory.TimerTools,
            Warnings = TweakWarnings.LaptopBattery,
            WhatCanHappen = ["The finer timer stays on all the time you're signed in: slightly more power and heat.",
                "Moving GarteVia.exe breaks the startup entry (it does nothing then)."],
            Name = "Hold the timer from Windows start (tray)",
            ShortDescription = "Starts Combo's Tweaks minimised to the tray when you sign in, to keep the timer held.",
            Details = new TweakDetails(
                WhatItChanges: @"One startup entry for your account: HKCU\Software\Microsoft\Windows\CurrentVersion\Run › GarteVia.TimerHold = ""…\GarteVia.exe"" --tray --hold <value>. It starts without administrator rights and only holds the timer.",
                Why: "Without it, the timer is only held while you have GarteVia open.",
                HowToUndo: "Release or Turn it all off (Advanced › Timer Resolution), or Undo everything: the startup entry is removed and a running tray copy closes.",
                SideEffects: [
                    new SideEffect(SideEffectKind.MorePower, "The finer timer stays on all the time you're signed in: slightly more power use and heat."),
                    new SideEffect(SideEffectKind.Other, "Keep GarteVia.exe where it is: the entry points to this file."),
                ],
                HonestyNote: "For games that don't set the timer themselves; gains vary by game. In games with NVIDIA Reflex, Reflex On + Boost matters more."),
            Impact = Impact.Situational,
            Risk = Risk.Safe,
            // No admin: the Run value sits under HKCU, and the live hold is a per-process API on the medium integrity
            // tray process.
            Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
            Keywords = ["timer", "timer resolution", "tray", "startup"],
            AppliesWhen = s => s.Os.IsWin11
                ? Applicability.Yes
                : Applicability.No(Loc.T("Windows 10 has no way to make a timer request reach your games.")),
            NoChangesReason = "Choose the timer value first (Timer Resolution mode does this for you).",
        };
}
