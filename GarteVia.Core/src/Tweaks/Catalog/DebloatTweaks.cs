/*
 * Defines the debloat catalog's one tweak, a services preset built entirely from static data, and
 * exposes it through All. The preset lists eleven services. Each entry gives the service's
 * registry name, its display name, the start type to switch it to, what is lost, and advice for
 * the user. Its Optional and DesktopOnly flags decide whether the Basic pick includes it, whether
 * only a Custom pick does, and whether laptops skip it.
 */
namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>Debloat tweaks (tidy-up, fewer background services).</summary>
public static class DebloatTweaks
{
    /// <summary>
    /// Holds the service-hardening guidance link as a constant and puts it first in the preset's
    /// source list. The Details text relies on that guidance when it says each service is OK to
    /// disable.
    /// </summary>
    private const string ServicesGuidance =
        "https://learn.microsoft.com/en-us/windows-server/security/windows-services/" +
        "security-guidelines-for-disabling-system-services-in-windows-server";

    /// <summary>
    /// Supplies the preset's Added value. This replaces the TweakDates.FirstRelease default that
    /// DeclarativeTweak gives any tweak that doesn't set one.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>
    /// Only three entries lack Optional, so Basic switches just those: MapsBroker to Manual, and
    /// RetailDemo and lfsvc to Disabled. The other eight change only when ticked in a Custom pick.
    /// Because lfsvc and the three sensor services are DesktopOnly, Basic on a laptop switches just
    /// MapsBroker and RetailDemo. StartText in PresetService shows "Manual" only for
    /// ServiceStart.Manual and "Disabled" for everything else. NoChangesReason replaces the generic
    /// default for a PC that has none of these services. ExcludeFromProfiles is set on Flags.
    /// </summary>
    public static ServicesPresetTweak ServicesBasic { get; } = new()
    {
        Id = TweakId.Parse("gen.services-basic"),
        Source = new TweakSource(Confidence.Documented,
            "Downloaded Maps Manager Automatic; the others Manual (they start only when needed).",
            [ServicesGuidance,
             "https://learn.microsoft.com/en-us/windows/application-management/per-user-services-in-windows",
             "https://docs.example/gaming-pc-setup/services/README.md"],
            "Windows 10 and 11"),
        Category = TweakCategory.General, Tab = TweakTab.DebloatServices,

        Name = "Services preset",
        ShortDescription = "Switches a few Windows services you probably don't use to Manual or " +
                           "Disabled (Basic, or your own Custom pick). Windows Update, Windows " +
                           "Security, networking, the Store, Bluetooth, Xbox and audio keep working.",
        CardDescription = "Sets services you probably don't use to Manual or Disabled. " +
                          "Updates, security, network and audio keep working.",
        Details = new TweakDetails(
            "For each ticked service, HKLM\\SYSTEM\\CurrentControlSet\\Services\\<service> › Start. " +
            "Basic: Downloaded Maps Manager → Manual (3); Retail Demo and Geolocation (desktops only) " +
            "→ Disabled (4). Custom can also tick, each → Disabled: the three sensor services (desktops only), " +
            "Sync Host, Wallet Service, Windows Insider Service, Program Compatibility Assistant Service and " +
            "Phone Service. Nothing else about the services changes.",
            "Fewer services starting at boot or waiting for triggers. Microsoft lists each as OK to disable " +
            "on Windows Server with Desktop Experience.",
            "Undo (Debloat › Services) and restart: every service gets back exactly the start type it had.",
            [new SideEffect(SideEffectKind.FeaturesStop,
                "Geolocation off: no location for Maps, Weather, Find my device, " +
                "automatic time zone or location-based Night light."),
             new SideEffect(SideEffectKind.Other,
                "Offline maps no longer update by themselves at startup " +
                "(they still update when you open Maps)."),
             new SideEffect(SideEffectKind.Restart, "Takes full effect after a restart.")],
            "A tidy-up: fewer services start with Windows. Most of them already sleep " +
            "until they're needed."),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Moderate, Restart = RestartKind.Restart, Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["services", "debloat", "MapsBroker", "RetailDemo", "Geolocation", "lfsvc",
            "sensor", "Sync Host", "Wallet", "Insider", "Program Compatibility Assistant", "Phone Service",
            "preset", "custom"],
        NoChangesReason = "None of the preset's services are on this PC.",
        WhatCanHappen =
        [
            "Apps can't find your location (Maps, Weather, automatic time zone).",
            "Offline maps update only when you open Maps.",
            "Custom only, if ticked: Mail and Calendar stop syncing, Phone Link calls stop, no Windows Insider builds.",
            "Needs a restart."
        ],
        Services =
        [
            new PresetService("MapsBroker", "Downloaded Maps Manager", ServiceStart.Manual,
                "offline maps update when you open Maps, not at every start", "Recommended"),
            new PresetService("RetailDemo", "Retail Demo Service", ServiceStart.Disabled,
                "only the shop demo mode, which never runs at home", "Recommended"),
            new PresetService("lfsvc", "Geolocation Service", ServiceStart.Disabled,
                "no location for apps, automatic time zone or Find my device", "Recommended on desktops",
                DesktopOnly: true, Noticeable: true),
            new PresetService("SensorService", "Sensor Service", ServiceStart.Disabled,
                "auto-rotation and sensor history (desktops have no sensors)", "Fine on desktops",
                Optional: true, DesktopOnly: true),
            new PresetService("SensrSvc", "Sensor Monitoring Service", ServiceStart.Disabled,
                "adaptive brightness", "Fine on desktops", Optional: true, DesktopOnly: true),
            new PresetService("SensorDataService", "Sensor Data Service", ServiceStart.Disabled,
                "sensor data for presence features", "Fine on desktops", Optional: true, DesktopOnly: true),
            new PresetService("OneSyncSvc", "Sync Host", ServiceStart.Disabled,
                "Mail, Calendar and People stop syncing (from the next sign-in)",
                "Only if you don't use Mail or Calendar", Optional: true, Noticeable: true),
            new PresetService("WalletService", "Wallet Service", ServiceStart.Disabled,
                "payment cards saved in Microsoft Wallet, which a few apps use",
                "Fine for most PCs", Optional: true),
            new PresetService("wisvc", "Windows Insider Service", ServiceStart.Disabled,
                "joining or staying in the Windows Insider Program (preview builds)",
                "Fine unless you're a Windows Insider", Optional: true),
            new PresetService("PcaSvc", "Program Compatibility Assistant Service", ServiceStart.Disabled,
                "the offer to fix an old program that failed to install or run",
                "Fine for most PCs", Optional: true),
            new PresetService("PhoneSvc", "Phone Service", ServiceStart.Disabled,
                "calls from the PC through Phone Link may stop working",
                "Only if you don't make calls from your PC", Optional: true, Noticeable: true)
        ],
    };

    /// <summary>Every tweak in this file.</summary>
    public static IReadOnlyList<ITweak> All { get; } = [ServicesBasic];
}
