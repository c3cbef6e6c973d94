using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Startup;
using GarteVia.Core.Timing;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The startup tweak of Combo's Tweaks itself: is the app started in the tray when you sign in. It mirrors the
/// "Start with Windows" checkbox in Settings.
/// </summary>
public sealed class StartWithWindowsTweak : DeclarativeTweak
{
    /// <summary>
    /// Empty option list with free text allowed; the validator accepts exactly what ParseOption can
    /// read, so Describe never sees an option that fails to parse.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new (
        "Combo's Tweaks location", [], true,
        option => StartWithWindowsCommand.ParseOption(option) is not null,
        "The full path to GarteVia.exe.");

    /// <summary>
    /// Every instance shares the one static definition.
    /// </summary>
    public override TweakChoice Choice => ChoiceDefinition;

    /// <summary>Pins the one place this tweak writes: the app's own startup entry.</summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets => [ForbiddenTargets.OwnAppStartup];

    /// <summary>The single startup change this tweak describes.</summary>
    public static RegistryValueChange Change(string exePath) => new (
        StartupApps.UserRun, "GarteVia", new RegistryValue.Str(StartWithWindowsCommand.Build(exePath)));

    /// <summary>
    /// Returns one change or none at all; an empty list is what makes NoChangesReason show instead
    /// of a write.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // A null option or an unreadable path both give null here, and both lead to the empty
        // list.
        string? path = StartWithWindowsCommand.ParseOption(context.Option);
        // With no resolvable location nothing is described instead of writing garbage.
        return path is null ? [] : [Change(path)];
    }
}

/// <summary>
/// Settings of Combo's Tweaks itself (the app card of Advanced).
/// </summary>
public static class AppSettingsTweaks
{
    /// <summary>
    /// The checkbox "Start Combo's Tweaks with Windows": the one Run entry, pointed at Combo's Tweaks' executable.
    /// </summary>
    public static StartWithWindowsTweak StartWithWindows { get; } =
        new StartWithWindowsTweak
        {
            Id = TweakId.Parse("app.start-with-windows"),
            Category = TweakCategory.Startup,
            Name = "Start Combo's Tweaks with Windows",
            ShortDescription = "Starts Combo's Tweaks in the tray when you sign in. Off unless you turn it on in Settings.",
            Details = new TweakDetails(
                WhatItChanges: @"One startup entry for your account: HKCU\Software\Microsoft\Windows\CurrentVersion\Run › GarteVia = ""…\GarteVia.exe"" --tray.",
                Why: "So GarteVia is one click away in the tray after you sign in.",
                HowToUndo: "Turn Start with Windows off in Settings: the startup entry is removed.",
                SideEffects: [new SideEffect(SideEffectKind.Other, "A small tray icon after you sign in. It starts without administrator rights and changes nothing by itself.")],
                HonestyNote: "Keep GarteVia.exe where it is: the entry points to this file."),
            Impact = Impact.Situational,
            Risk = Risk.Safe,
            // No admin: the Run value sits under HKCU.
            Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
            Keywords = ["startup", "start with windows", "tray", "autostart"],
            WhatCanHappen = ["A Combo's Tweaks icon appears in the tray each time you sign in.", "Moving GarteVia.exe breaks the entry (it then does nothing)."],
            NoChangesReason = "Combo's Tweaks' location couldn't be read.",
            Source = new TweakSource(Confidence.Documented, "Not set (Combo's Tweaks doesn't start with Windows).",
                ["https://learn.microsoft.com/en-us/windows/win32/setupapi/run-and-runonce-registry-keys"], "Windows 10 and 11"),
        };
}
