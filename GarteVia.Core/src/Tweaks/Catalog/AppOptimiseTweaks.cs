/*
 * Declares four registry tweaks, one for each browser that KnownApps can detect, and gathers them
 * into one list for the catalog. Each tweak writes DWORD values under a policy key in
 * HKLM\SOFTWARE\Policies. Each tweak is blocked by a check that reads the machine's registry
 * through the TweakContext it is given. All four share the same category, tab, impact, benefit,
 * risk, added date and the ExcludeFromProfiles flag, so they can be switched on only one at a time
 * and never through a profile. Only the key paths, value names, texts and install check differ
 * between them.
 */
using GarteVia.Core.Apps;
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Background running and data sending of the browsers: Chrome, Edge, Brave and Firefox.
/// None of these tweaks are part of profiles.
/// </summary>
public static class AppOptimiseTweaks
{
    /// <summary>
    /// Builds the BlockedWhen check for one app. The returned lambda runs again on each evaluation,
    /// so installing or removing the app changes the result without rebuilding the tweak. It
    /// returns null when KnownApps.IsInstalled finds the app in context.Machine.Registry, which
    /// leaves the tweak unblocked. Otherwise it returns a message that names the app and is passed
    /// through Loc.T. This message is separate from each tweak's fixed NoChangesReason text.
    /// </summary>
    private static Func<TweakContext, string?> NotInstalled(KnownApp app) => context =>
        KnownApps.IsInstalled(app, context.Machine.Registry)
            ? null
            : Loc.T($"{app.Name} isn't installed on this PC.");

    /// <summary>
    /// One shared Added date for all four tweaks. It is declared before the tweak properties, so it
    /// is already set when their initializers read it.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>
    /// Shared side-effect text used by the Chrome, Edge and Brave tweaks. Firefox gives its own
    /// side-effect text instead. Because it is a const, it can be used from any initializer no
    /// matter where it sits in the class.
    /// </summary>
    private const string Managed = "The browser says it is \"managed by your organization\" while these settings are on.";

    /// <summary>
    /// Writes two values, each set to 0, under one policy key. The values are named ...Enabled, so
    /// 0 is the off setting. Since both go under the same key, changing the path means changing it
    /// in both entries. Its BlockedWhen check uses KnownApps.Chrome, and the app name in its
    /// message comes from that KnownApp.
    /// </summary>
    public static RegistryTweak Chrome { get; } = new()
    {
        Id = TweakId.Parse("app.chrome-optimise"),
        Source = new TweakSource(Confidence.Documented, "Not set (background mode starts off; usage reports as you chose).",
            ["https://chromeenterprise.google/policies/#BackgroundModeEnabled", "https://chromeenterprise.google/policies/#MetricsReportingEnabled",
             "https://github.com/chromium/chromium/blob/main/components/policy/resources/templates/policy_definitions/Miscellaneous/BackgroundModeEnabled.yaml"],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralApps,
        Name = "Chrome: background off",
        ShortDescription = "Chrome stops running after you close it and stops sending usage and crash reports to Google.",
        Details = new TweakDetails(
            WhatItChanges: "Chrome policies: HKLM\\SOFTWARE\\Policies\\Google\\Chrome › BackgroundModeEnabled = 0 and MetricsReportingEnabled = 0. Google Update isn't touched.",
            Why: "In background mode Chrome starts when you sign in and keeps running after the last window closes.",
            HowToUndo: "Switch the tweak off: both policy values are removed again.",
            SideEffects: [new SideEffect(SideEffectKind.Other, Managed),
                          new SideEffect(SideEffectKind.FeaturesStop, "Chrome apps and extensions stop running once Chrome is closed.")],
            HonestyNote: "It frees memory if Chrome was running in the background. Usage reports stop after Chrome restarts."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Chrome", "Google Chrome", "browser", "background", "telemetry"],
        NoChangesReason = "Google Chrome isn't installed on this PC.",
        BlockedWhen = NotInstalled(KnownApps.Chrome),
        WhatCanHappen = ["Chrome extensions stop running after you close Chrome.", "Chrome says it is managed by your organisation."],
        Values =
        [
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Google\Chrome", "BackgroundModeEnabled", 0),
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Google\Chrome", "MetricsReportingEnabled", 0),
        ],
    };

    /// <summary>
    /// Unlike the other tweaks, this one writes a value of 1 and not an off flag. DiagnosticData is
    /// a level, and, as its WhatItChanges text states, 1 selects required data only. That means 0
    /// is a different level, not the undo. Undo removes the value, as HowToUndo says. It is the
    /// only tweak with a single entry in Values.
    /// </summary>
    public static RegistryTweak Edge { get; } = new()
    {
        Id = TweakId.Parse("app.edge-optimise"),
        Source = new TweakSource(Confidence.Documented, "Not set (your choice in Edge's privacy settings).",
            ["https://learn.microsoft.com/en-us/deployedge/microsoft-edge-browser-policies/diagnosticdata"],
            AppliesTo: "Windows 10 and 11 with Microsoft Edge 122 or later"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralApps,
        Name = "Edge: required data only",
        ShortDescription = "Edge sends Microsoft only the diagnostic data it needs to stay secure and up to date.",
        Details = new TweakDetails(
            WhatItChanges: "Microsoft Edge policy \"Send required and optional diagnostic data\" = Required: HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge › DiagnosticData = 1. Edge and Edge Update aren't touched.",
            Why: "Optional diagnostic data includes how you use the browser, sites you visit and crash reports.",
            HowToUndo: "Switch the tweak off: the policy value is removed again.",
            SideEffects: [new SideEffect(SideEffectKind.Other, Managed)],
            HonestyNote: "Microsoft recommends keeping required data on, so this doesn't turn it off completely."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Edge", "Microsoft Edge", "browser", "diagnostic data", "telemetry"],
        NoChangesReason = "Microsoft Edge isn't installed on this PC.",
        BlockedWhen = NotInstalled(KnownApps.Edge),
        WhatCanHappen = ["Edge sends less data to Microsoft, including no crash reports.", "Edge says it is managed by your organisation."],
        Values = [RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Edge", "DiagnosticData", 1)],
    };

    /// <summary>
    /// Writes four values, each set to 0, all under the same Brave policy key. HowToUndo speaks of
    /// four values, so adding or removing an entry means updating that text too. Details gives no
    /// HonestyNote here, unlike the other three tweaks.
    /// </summary>
    public static RegistryTweak Brave { get; } = new()
    {
        Id = TweakId.Parse("app.brave-optimise"),
        Source = new TweakSource(Confidence.Documented, "Not set (product analytics and usage ping on).",
            ["https://github.com/brave/brave-core/blob/master/components/policy/resources/templates/policy_definitions/BraveSoftware/BraveP3AEnabled.yaml",
             "https://github.com/brave/brave-core/blob/master/components/policy/resources/templates/policy_definitions/BraveSoftware/BraveStatsPingEnabled.yaml",
             "https://support.brave.app/hc/en-us/articles/360039248271-Group-Policy"],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralApps,
        Name = "Brave: background & data off",
        ShortDescription = "Brave stops running after you close it and stops sending its usage ping, product analytics and crash reports.",
        Details = new TweakDetails(
            WhatItChanges: "Brave policies: HKLM\\SOFTWARE\\Policies\\BraveSoftware\\Brave › BackgroundModeEnabled = 0, MetricsReportingEnabled = 0, BraveP3AEnabled = 0 and BraveStatsPingEnabled = 0. Brave Update isn't touched.",
            Why: "Fewer things running and sent in the background.",
            HowToUndo: "Switch the tweak off: the four policy values are removed again.",
            SideEffects: [new SideEffect(SideEffectKind.Other, Managed)]),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Brave", "browser", "P3A", "usage ping", "background"],
        NoChangesReason = "Brave isn't installed on this PC.",
        BlockedWhen = NotInstalled(KnownApps.Brave),
        WhatCanHappen = ["Brave extensions stop running after you close Brave.", "Brave says it is managed by your organisation."],
        Values =
        [
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\BraveSoftware\Brave", "BackgroundModeEnabled", 0),
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\BraveSoftware\Brave", "MetricsReportingEnabled", 0),
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\BraveSoftware\Brave", "BraveP3AEnabled", 0),
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\BraveSoftware\Brave", "BraveStatsPingEnabled", 0),
        ],
    };

    /// <summary>
    /// Both value names start with Disable, so 1 is the on setting for these policies, the reverse
    /// of the 0 used for the ...Enabled names in the Chrome and Brave tweaks. This is the only
    /// tweak whose side-effect list does not use the shared Managed text.
    /// </summary>
    public static RegistryTweak Firefox { get; } = new()
    {
        Id = TweakId.Parse("app.firefox-optimise"),
        Source = new TweakSource(Confidence.Documented, "Not set (telemetry and the default browser agent on).",
            ["https://github.com/mozilla/policy-templates/blob/master/docs/index.md#disabletelemetry",
             "https://github.com/mozilla/policy-templates/blob/master/docs/index.md#disabledefaultbrowseragent"],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralApps,
        Name = "Firefox: telemetry off",
        ShortDescription = "Firefox stops uploading telemetry, and its default-browser agent stops reporting which browser you use.",
        Details = new TweakDetails(
            WhatItChanges: "Firefox policies: HKLM\\SOFTWARE\\Policies\\Mozilla\\Firefox › DisableTelemetry = 1 and DisableDefaultBrowserAgent = 1. Firefox's updates and the Mozilla Maintenance Service aren't touched.",
            Why: "Firefox sends usage data to Mozilla, and a scheduled task reports which browser is your default.",
            HowToUndo: "Switch the tweak off: both policy values are removed again.",
            SideEffects: [new SideEffect(SideEffectKind.Other, "Firefox lists these settings at about:policies.")],
            HonestyNote: "Mozilla itself recommends keeping telemetry on, because it helps them fix Firefox."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Firefox", "Mozilla", "browser", "telemetry", "default browser agent"],
        NoChangesReason = "Mozilla Firefox isn't installed on this PC.",
        BlockedWhen = NotInstalled(KnownApps.Firefox),
        WhatCanHappen = ["Mozilla gets no usage data from your Firefox; Firefox works the same."],
        Values =
        [
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Mozilla\Firefox", "DisableTelemetry", 1),
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Mozilla\Firefox", "DisableDefaultBrowserAgent", 1),
        ],
    };

    /// <summary>
    /// Static initializers run in the order they appear in the text, so this list must stay below
    /// the four properties. Moved above them, it would hold nulls. The list order is Brave,
    /// Firefox, Chrome, Edge, which is not the order the properties are declared in. Any consumer
    /// that keeps the list order gets this sequence.
    /// </summary>
    public static IReadOnlyList<ITweak> All { get; } = [Brave, Firefox, Chrome, Edge];
}
