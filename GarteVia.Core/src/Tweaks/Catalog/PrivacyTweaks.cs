/*
 * Describes a catalogue of privacy tweaks for Windows as static descriptors, built once when the
 * class is first used and gathered into All. Each descriptor pairs the text shown to the user
 * (name, descriptions, side effects, sources, keywords, what can happen) with the actual change.
 * Most changes are DWORD registry values under HKCU or HKLM; one entry sets a value with null
 * data, and one lists service names whose start type is changed. No code in this class writes to
 * the registry or to services; it only describes the changes. Static initializers run in textual
 * order, so members that read shared values must come after those values.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// All nine entries share Category General, Tab GeneralPrivacy, Impact NotForFps and the
/// ExcludeFromProfiles flag. PerUser is set on exactly the four tweaks whose values all live under
/// HKCU. Tweaks writing HKLM or service settings leave PerUser off. Keep that pairing when adding
/// an entry, so the flag matches the hive being written.
/// </summary>
public static class PrivacyTweaks
{
    /// <summary>
    /// Every tweak below copies this into its Added property, so they all carry the same marker. It
    /// is static readonly rather than const, so it must stay above the tweak properties. Static
    /// initializers run top to bottom, and moving it below them would leave each tweak reading
    /// default(DateOnly).
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);
    /// <summary>
    /// This registry key path is shared by eight of the AdsAndSuggestionsOff values. As a const it
    /// is inlined at compile time, so its position in the class does not affect initialization
    /// order.
    /// </summary>
    private const string Cdm = @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    /// <summary>
    /// This key path is shared by three AdsAndSuggestionsOff values, two of which apply only on
    /// Windows 11. Like Cdm, it is a const, so declaration order does not matter for it.
    /// </summary>
    private const string ExplorerAdvanced = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    /// <summary>
    /// This is the only ConditionalRegistryTweak here. Each Values entry wraps a DWord change and
    /// can take an optional predicate over the system snapshot. Eleven of the thirteen values have
    /// no predicate. The last two pass s =&gt; s.Os.IsWin11, so on Windows 10 those two are
    /// expected to be skipped while the other eleven are still written. Every value writes 0. The
    /// Details text lists the same names, so adding or removing a value means editing both places.
    /// RestartKind.SignOut fits the HKCU-only writes, which take effect for the current user.
    /// </summary>
    public static ConditionalRegistryTweak AdsAndSuggestionsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.ads-suggestions-off"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "On (each value 1, or not set).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-experience",
             "https://tools.example/privacy-toolkit",
             "https://tools.example/cleanup-utility"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Ads and suggestions off",
        ShortDescription = "Turns off Windows' suggestions and promotions: in Start, Settings, the lock screen, File Explorer and after updates.",
        Details = new TweakDetails(
            "The Settings switches for suggestions, each = 0: HKCU\\Software\\Microsoft" +
            "\\Windows\\CurrentVersion\\ContentDeliveryManager › SubscribedContent" +
            "-338388Enabled and SystemPaneSuggestionsEnabled (Start suggestions), " +
            "SubscribedContent-338393Enabled, -353694Enabled and -353696Enabled (suggested " +
            "content in Settings), SubscribedContent-310093Enabled (welcome experience after " +
            "updates), SubscribedContent-338387Enabled and " +
            "RotatingLockScreenOverlayEnabled (lock screen fun facts and tips); " +
            "HKCU\\...\\UserProfileEngagement › ScoobeSystemSettingEnabled (\"finish setting " +
            "up your device\"); HKCU\\...\\SystemSettings\\AccountNotifications › " +
            "EnableAccountNotifications (notifications in Settings); " +
            "HKCU\\...\\Explorer\\Advanced › ShowSyncProviderNotifications (File Explorer sync " +
            "provider ads), and on Windows 11 Start_IrisRecommendations and " +
            "Start_AccountNotifications (Start recommendations and account notifications).",
            "Windows uses these places to promote apps, Microsoft 365 and Microsoft accounts. " +
            "Turning them off makes Windows quieter.",
            "Switch the tweak off and sign out: every value goes back to what it was (most " +
            "weren't set).",
            [new SideEffect(SideEffectKind.FeaturesStop,
                "No app suggestions, tips on the lock screen or welcome pages after updates. " +
                "Required notices still show.")],
            "Windows Spotlight pictures and Windows tips have their own switches " +
            "(tips: General › Quality of life)."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["ads", "suggestions", "promotions", "recommendations", "lock screen",
            "privacy", "content delivery"],
        WhatCanHappen =
        [
            "No app suggestions or promotions in Start, Settings and File Explorer.",
            "No fun facts on the lock screen and no welcome pages after updates.",
        ],
        Values =
        [
            new(RegistryTweak.DWord(Cdm, "SubscribedContent-338388Enabled", 0)),
            new(RegistryTweak.DWord(Cdm, "SystemPaneSuggestionsEnabled", 0)),
            new(RegistryTweak.DWord(Cdm, "SubscribedContent-338393Enabled", 0)),
            new(RegistryTweak.DWord(Cdm, "SubscribedContent-353694Enabled", 0)),
            new(RegistryTweak.DWord(Cdm, "SubscribedContent-353696Enabled", 0)),
            new(RegistryTweak.DWord(Cdm, "SubscribedContent-310093Enabled", 0)),
            new(RegistryTweak.DWord(Cdm, "SubscribedContent-338387Enabled", 0)),
            new(RegistryTweak.DWord(Cdm, "RotatingLockScreenOverlayEnabled", 0)),
            new(RegistryTweak.DWord(
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement",
                "ScoobeSystemSettingEnabled", 0)),
            new(RegistryTweak.DWord(
                @"HKCU\Software\Microsoft\Windows\CurrentVersion\SystemSettings\AccountNotifications",
                "EnableAccountNotifications", 0)),
            new(RegistryTweak.DWord(ExplorerAdvanced, "ShowSyncProviderNotifications", 0)),
            new(RegistryTweak.DWord(ExplorerAdvanced, "Start_IrisRecommendations", 0),
                s => s.Os.IsWin11),
            new(RegistryTweak.DWord(ExplorerAdvanced, "Start_AccountNotifications", 0),
                s => s.Os.IsWin11),
        ],
    };

    /// <summary>
    /// This tweak writes a single HKLM policy value, Disabled = 1, under the SOFTWARE\Policies
    /// branch. It has no PerUser flag because the value is machine-wide. It is one of two tweaks
    /// marked Risk.Moderate, since crash data stops being available to support. The third
    /// WhatCanHappen line warns that Windows may show settings as organisation-managed, which goes
    /// with writing under the Policies branch. ActivityHistoryOff repeats that warning for the same
    /// reason.
    /// </summary>
    public static RegistryTweak ErrorReportingOff { get; } = new()
    {
        Id = TweakId.Parse("gen.error-reporting-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "Not set (Windows Error Reporting on).",
            ["https://learn.microsoft.com/en-us/windows/win32/wer/wer-settings",
             "https://learn.microsoft.com/en-us/troubleshoot/windows-client/system-management-components/windows-error-reporting-diagnostics-enablement-guidance"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Error reporting off",
        ShortDescription = "Stops Windows sending crash and error reports to Microsoft.",
        Details = new TweakDetails(
            "Group Policy \"Disable Windows Error Reporting\": HKLM\\SOFTWARE\\Policies" +
            "\\Microsoft\\Windows\\Windows Error Reporting › Disabled = 1. The Windows Error " +
            "Reporting service itself is left alone.",
            "When an app or Windows crashes, details about it are sent to Microsoft. With this " +
            "on, nothing is sent.",
            "Switch the tweak off: the policy value is removed again.",
            [new SideEffect(SideEffectKind.FeaturesStop,
                "No crash reports and no \"check for a solution\"; Reliability Monitor stops " +
                "collecting problem reports.")],
            "A game's or driver maker's support team can't get Windows' crash report from you while " +
            "this is on."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Moderate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["error reporting", "WER", "crash reports", "privacy", "telemetry"],
        WhatCanHappen =
        [
            "Crash reports aren't sent, so Microsoft can't offer a fix for your crash.",
            "Support teams may ask for crash data you no longer have.",
            "Windows may say some settings are managed by your organisation.",
        ],
        Values = [RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting", "Disabled", 1)],
    };

    /// <summary>
    /// This tweak makes one HKCU DWORD write of 0, so it is flagged PerUser and has no Restart
    /// value. The SideEffect uses SideEffectKind.None with "None known." instead of an empty list,
    /// which keeps the side-effect section filled for tweaks that stop no feature.
    /// FeedbackPromptsOff and AdvertisingIdOff use the same pattern.
    /// </summary>
    public static RegistryTweak TailoredExperiencesOff { get; } = new()
    {
        Id = TweakId.Parse("gen.tailored-experiences-off"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "Set by your privacy choices during Windows setup (usually on).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-experience#allowtailoredexperienceswithdiagnosticdata",
             "https://tools.example/privacy-toolkit"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Tailored experiences off",
        ShortDescription = "Stops Microsoft using your diagnostic data for personalised tips, ads and recommendations.",
        Details = new TweakDetails(
            "Settings › Privacy & security › Diagnostics & feedback › Tailored experiences " +
            "(newer Windows 11: \"Personalized offers\") off: HKCU\\Software\\Microsoft\\" +
            "Windows\\CurrentVersion\\Privacy › " +
            "TailoredExperiencesWithDiagnosticDataEnabled = 0.",
            "Your diagnostic data isn't used to choose the tips, offers and ads Windows " +
            "shows you.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.None, "None known.")],
            "Windows still collects the diagnostic data level you chose; it just isn't used " +
            "for this."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["tailored experiences", "personalized offers", "advertising", "diagnostic data", "privacy"],
        WhatCanHappen = ["Tips and offers are less personalised. Nothing stops working."],
        Values = [RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0)],
    };

    /// <summary>
    /// Two changes go to the same HKCU key. The first is a DWord helper call setting
    /// NumberOfSIUFInPeriod to 0. The second is built directly through RegistryPath.Parse with null
    /// data for PeriodInNanoSeconds; the Details text calls this the value being removed. It is the
    /// only entry in the class that uses the constructor instead of the DWord helper. It needs
    /// target-typed new because the helper only produces DWORD data. The undo text says both values
    /// return to their earlier state, which for the second is usually not set.
    /// </summary>
    public static RegistryTweak FeedbackPromptsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.feedback-prompts-off"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "Not set (Windows asks for feedback automatically).",
            ["https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services#bkmk-priv-feedback",
             "https://tools.example/privacy-toolkit"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Feedback prompts off",
        ShortDescription = "Windows stops asking you for feedback. Feedback Hub still works when you open it yourself.",
        Details = new TweakDetails(
            "Settings › Privacy & security › Diagnostics & feedback › Feedback " +
            "frequency → Never: HKCU\\Software\\Microsoft\\Siuf\\Rules › " +
            "NumberOfSIUFInPeriod = 0, and PeriodInNanoSeconds removed.",
            "Feedback questions can pop up at any time, including over a game.",
            "Switch the tweak off: both values go back to what they were (usually not set).",
            [new SideEffect(SideEffectKind.None, "None known.")]),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["feedback", "Feedback Hub", "SIUF", "prompts", "privacy"],
        WhatCanHappen = ["Windows no longer asks for feedback; you can still open Feedback Hub yourself."],
        Values =
        [
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0),
            new(RegistryPath.Parse(@"HKCU\Software\Microsoft\Siuf\Rules"), "PeriodInNanoSeconds", null),
        ],
    };

    /// <summary>
    /// This tweak writes fAllowToGetHelp = 0 under HKLM\SYSTEM\CurrentControlSet, not under a
    /// Policies branch. That is why, unlike ErrorReportingOff and ActivityHistoryOff, its
    /// WhatCanHappen list has no organisation-managed warning. The value is machine-wide, so
    /// PerUser is absent. Benefit is Security rather than LessTracking, which is the only such case
    /// in this class.
    /// </summary>
    public static RegistryTweak RemoteAssistanceOff { get; } = new()
    {
        Id = TweakId.Parse("gen.remote-assistance-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "On (fAllowToGetHelp 1).",
            ["https://learn.microsoft.com/en-us/windows-hardware/customize/desktop/unattend/microsoft-windows-remoteassistance-exe-fallowtogethelp",
             "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-remoteassistance"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Remote Assistance off",
        ShortDescription = "Nobody can be invited to see or control this PC through Windows Remote Assistance.",
        Details = new TweakDetails(
            "System Properties › Remote › \"Allow Remote Assistance connections to this " +
            "computer\" off: HKLM\\SYSTEM\\CurrentControlSet\\Control\\Remote " +
            "Assistance › fAllowToGetHelp = 0.",
            "If you never use Remote Assistance, it's one less way into your PC.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.FeaturesStop,
                "Remote Assistance (msra.exe) invitations stop working. Quick Assist and Remote " +
                "Desktop are separate and not changed.")]),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.Security,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Remote Assistance", "msra", "remote", "help", "privacy", "security"],
        WhatCanHappen = ["Someone helping you can't connect through Remote Assistance; Quick Assist still works."],
        Values = [RegistryTweak.DWord(@"HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowToGetHelp", 0)],
    };

    /// <summary>
    /// Three DWORD values, each 0, go to the same HKLM policy key; the path literal is repeated
    /// rather than held in a constant. Undo removes all three, as the Details text says. The
    /// trailing note limits the effect to older Windows versions. The tweak has no OS predicate or
    /// AppliesWhen check, so it is still offered and written on newer Windows 11, where it may
    /// change little.
    /// </summary>
    public static RegistryTweak ActivityHistoryOff { get; } = new()
    {
        Id = TweakId.Parse("gen.activity-history-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "Not set (policies not configured).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#enableactivityfeed",
             "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#publishuseractivities",
             "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#uploaduseractivities"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Activity history off",
        ShortDescription = "Stops Windows keeping and uploading a history of the apps, files and websites you use.",
        Details = new TweakDetails(
            "Group Policy (OS Policies): HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\" +
            "System › EnableActivityFeed = 0, PublishUserActivities = 0 and " +
            "UploadUserActivities = 0.",
            "Activity history powered Timeline and \"pick up where you left off\". Turning it off " +
            "keeps that history off your PC and Microsoft's servers.",
            "Switch the tweak off: the three policy values are removed again.",
            [new SideEffect(SideEffectKind.FeaturesStop,
                "Timeline (Windows 10) and continuing activities on another PC stop.")],
            "Matters mainly on Windows 10 and Windows 11 23H2 or earlier; newer Windows 11 has " +
            "removed most of this feature."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["activity history", "timeline", "privacy", "tracking"],
        WhatCanHappen =
        [
            "Timeline and \"pick up where you left off\" stop working.",
            "Windows may say some settings are managed by your organisation.",
        ],
        Values =
        [
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed", 0),
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0),
            RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0),
        ],
    };

    /// <summary>
    /// This tweak makes one HKCU write, Enabled = 0, so it carries PerUser. Its default text says
    /// the value depends on a choice made at setup. The undo text therefore promises the prior
    /// value rather than a fixed one. That relies on whatever value existed before being recorded
    /// when the tweak is applied.
    /// </summary>
    public static RegistryTweak AdvertisingIdOff { get; } = new()
    {
        Id = TweakId.Parse("gen.advertising-id-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "On if you accepted it during Windows setup.",
            ["https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services",
             "https://tools.example/privacy-toolkit"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Advertising ID off",
        ShortDescription = "Apps can no longer use your advertising ID to show you personalised ads.",
        Details = new TweakDetails(
            "Settings › Privacy & security › General › \"Let apps show me personalized ads " +
            "by using my advertising ID\" off: HKCU\\Software\\Microsoft\\Windows\\" +
            "CurrentVersion\\AdvertisingInfo › Enabled = 0.",
            "The advertising ID lets apps and ad networks recognise you across apps.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.None, "None known. Apps still show ads, just not personalised ones.")]),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["advertising ID", "ads", "tracking", "privacy"],
        WhatCanHappen = ["Ads in apps are less personalised. Nothing stops working."],
        Values = [RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0)],
    };

    /// <summary>
    /// Unlike the other data tweaks, this one writes the value 1, which the Details text names as
    /// the Required level. The default note lists 3 or 1 as the values set up earlier. The key sits
    /// under CurrentVersion\Policies rather than SOFTWARE\Policies, and Details states that no
    /// policy is set, so the Settings switch stays usable. That is also why WhatCanHappen has no
    /// organisation-managed line. The Insider Program warning follows from optional data being off.
    /// </summary>
    public static RegistryTweak DiagnosticDataRequired { get; } = new()
    {
        Id = TweakId.Parse("gen.diagnostic-data-required"),
        Source = new TweakSource(
            Confidence.Documented,
            "Your choice during Windows setup: Optional (3) or Required (1).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-system#allowtelemetry",
             "https://learn.microsoft.com/en-us/windows/privacy/configure-windows-diagnostic-data-in-your-organization"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Minimum diagnostic data",
        ShortDescription = "Sends Microsoft only the required diagnostic data, the lowest level Windows Home and Pro allow.",
        Details = new TweakDetails(
            "Settings › Privacy & security › Diagnostics & feedback › \"Send optional " +
            "diagnostic data\" off: HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\" +
            "Policies\\DataCollection › AllowTelemetry = 1 (Required). No policy is " +
            "set, so you can still change it in Settings.",
            "Optional diagnostic data includes details about the apps you use and how you use " +
            "Windows. Required data is the minimum Windows needs to stay secure and up to date.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.FeaturesStop,
                "Windows Insider builds need optional diagnostic data, and some Feedback Hub " +
                "diagnostics stop.")],
            "Windows Home and Pro can't go below Required; only Enterprise and Education have the " +
            "Security level."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["diagnostic data", "telemetry", "AllowTelemetry", "privacy", "optional diagnostic data"],
        WhatCanHappen =
        [
            "Windows sends only the required diagnostic data.",
            "You can't join the Windows Insider Program until you undo.",
        ],
        Values =
        [RegistryTweak.DWord(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "AllowTelemetry", 1)],
    };


    /// <summary>
    /// The Id text differs from the property name, so code looking the tweak up by Id must use the
    /// parsed string. The Services list names the two services to disable. NoChangesReason covers a
    /// PC where neither service exists. AppliesWhen is a static lambda over the system snapshot.
    /// When s.Security.IsManaged is true, it returns Applicability.No with a localized reason;
    /// otherwise it returns Applicability.Yes. The check runs against the current snapshot, not at
    /// class initialization. This tweak and ErrorReportingOff are the only ones marked
    /// Risk.Moderate, and it alone needs RestartKind.Restart.
    /// </summary>
    public static ServiceStartTweak ConnectedUserExperiencesOff { get; } = new()
    {
        Id = TweakId.Parse("gen.diagtrack-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "DiagTrack Automatic; dmwappushservice Manual.",
            ["https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
             "https://learn.microsoft.com/en-us/troubleshoot/mem/intune/device-management/cannot-sync-windows-10-devices",
             "https://tools.example/privacy-toolkit/discussions/345"]),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Telemetry service off",
        ShortDescription = "Disables the service that uploads diagnostic data (DiagTrack) and the WAP push message service. Not on work or school PCs.",
        CardDescription = "Disables DiagTrack, which uploads diagnostic data, and the WAP push service. Not on work or school PCs.",
        Details = new TweakDetails(
            "Services DiagTrack (Connected User Experiences and Telemetry) and " +
            "dmwappushservice (Device Management WAP Push message Routing) → Disabled. Not " +
            "offered on PCs managed by an organisation, which need dmwappushservice.",
            "DiagTrack collects and uploads Windows' diagnostic data in the background.",
            "Switch the tweak off and restart: both services get back their exact start type.",
            [
                new SideEffect(SideEffectKind.FeaturesStop,
                    "Xbox achievements may stop unlocking in some games, and Feedback Hub can't " +
                    "send diagnostics."),
                new SideEffect(SideEffectKind.Restart, "Takes effect after a restart."),
            ],
            "\"Minimum diagnostic data\" lowers what's sent without turning the service off. A big " +
            "Windows update may turn DiagTrack back on."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["DiagTrack", "telemetry", "Connected User Experiences", "dmwappushservice", "privacy", "services"],
        NoChangesReason = "These services aren't on this PC.",
        AppliesWhen = static s => s.Security.IsManaged
            ? Applicability.No(Loc.T("This PC is managed by an organisation, which needs these services."))
            : Applicability.Yes,
        WhatCanHappen =
        [
            "Xbox achievements may stop unlocking in some games.",
            "Feedback Hub can't attach diagnostics.",
            "A big Windows update may turn it back on.",
            "Needs a restart.",
        ],
        Services = ["DiagTrack", "dmwappushservice"],
    };

    /// <summary>
    /// The list holds all nine tweaks declared above, in a different order from their declarations,
    /// so the order here decides the order consumers see. It must stay the last member. Static
    /// property initializers run in textual order, and placing it earlier would store null for any
    /// tweak not yet built. A new tweak appears through All only if it is also added to this list.
    /// </summary>
    public static IReadOnlyList<ITweak> All { get; } = [AdsAndSuggestionsOff, TailoredExperiencesOff,
        AdvertisingIdOff, DiagnosticDataRequired, FeedbackPromptsOff, ErrorReportingOff,
        ActivityHistoryOff, RemoteAssistanceOff, ConnectedUserExperiencesOff];
}
