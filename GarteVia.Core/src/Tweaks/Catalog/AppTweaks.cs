using GarteVia.Core.Startup;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The startup apps switch, which the Startup apps page, General › Apps and Debloat › Autoruns
/// drive one program at a time through its option.
/// </summary>
public static class AppTweaks
{
    /// <summary>Turns one program's start with Windows off or back on.</summary>
    public static StartupAppsTweak StartupApps { get; } = new()
    {
        Id = TweakId.Parse("app.startup-apps"),
        Source = new TweakSource(Confidence.Documented, "Every program its installer added starts.",
            [Src.RunKeys], "Windows 10 and 11"),
        Category = TweakCategory.Startup,
        Name = "Startup apps",
        ShortDescription = "Stops a program starting by itself when you sign in, the same switch as Task Manager's Startup apps.",
        Details = new TweakDetails(
            "The program's entry under HKCU or HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved " +
            "(Run, Run32 or StartupFolder) → off, as Task Manager writes it. The program's own Run entry or shortcut isn't touched.",
            "Programs that start with Windows slow down signing in and keep running in the background.",
            "Turn the program back on, or press Undo: the entry goes back to what it was.",
            [new SideEffect(SideEffectKind.FeaturesStop, "The program doesn't start until you open it yourself.")],
            "Turning a program back on always works, in every plan."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = new DateOnly(2026, 10, 2),
        Keywords = ["startup", "startup apps", "autorun", "sign in", "task manager"],
        WhatCanHappen = ["The program doesn't start until you open it yourself."],
        NoChangesReason = "Pick a program on the Startup apps page.",
    };
}
