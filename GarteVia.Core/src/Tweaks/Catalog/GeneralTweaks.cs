/*
 * Declares the General catalog entries as get-only static properties, each built once by an object
 * initializer when the class is first used. Eight of them are RegistryTweak entries whose Values
 * hold the DWORD data to write, built with RegistryTweak.DWord. The last is a ScheduledTasksTweak
 * whose Tasks pair a Task Scheduler path with a label, so each task is a separate choice. Every
 * entry carries ExcludeFromProfiles, and PerUser is set on exactly those entries whose values all
 * sit under HKCU. Two entries set AppliesWhen, which returns No with a localized reason when the
 * system isn't Windows 11.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Everyday-use and privacy switches that aren't about gaming at all: fewer
/// notifications, no window animations, no Recall snapshots, no first sign-in
/// animation, less usage and typing data, and a few Windows data-collection
/// tasks. They sit on the General tabs.
/// </summary>
public static class GeneralTweaks
{
    /// <summary>
    /// Every entry in this class reads this field for its Added property. It has to stay above all
    /// the properties because static initializers run in textual order. If it were declared below
    /// them, each entry would read default(DateOnly) instead of this value.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    // Turned off: the Notifications main switch in Settings.
    public static RegistryTweak NotificationsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.notifications-off"),
        Source = new TweakSource(Confidence.CommunityVerified,"On (ToastEnabled 1, or not set).",
            ["https://github.com/ChrisTitusTech/winutil",
             "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-wpn#notoastnotification"],
            "Windows 10 and 11"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralQualityOfLife,
        Name = "All notifications off",
        ShortDescription = "Stops every app from showing pop-up notifications, like the main switch in Settings › Notifications.",
        Details = new TweakDetails(
            "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\PushNotifications › ToastEnabled = 0 (the Notifications main switch " +
            "in Settings).",
            "Pop-ups can appear over your game or steal focus at the wrong moment.",
            "Switch the tweak off: notifications come back after you sign out and in again.",
            [new SideEffect(SideEffectKind.Notifications, "No pop-ups from any app, including chat, calendar reminders and calls.")],
            "It only stops interruptions. Windows' own Focus/Do not disturb does the same while you play."),
        Impact = Impact.Situational, Risk = Risk.Safe, Restart = RestartKind.SignOut,
        Flags = TweakFlags.PerUser | TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["notifications", "toasts", "pop-ups", "focus", "do not disturb"],
        WhatCanHappen = [
            "You won't see messages, reminders or calls from apps pop up.",
            "You may miss something important until you open the app yourself.",
        ],
        Values =
        [
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\PushNotifications", "ToastEnabled", 0),
        ],
    };

    // Turned on: the "Do not allow window animations" policy.
    public static RegistryTweak AnimationsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.animations-off"),
        Source = new TweakSource(Confidence.Documented,"Not set (animations on).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-dwm#dwmdisallowanimations_1",
             "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration"],
            "Windows 10 and 11"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralQualityOfLife,
        Name = "Window animations off",
        ShortDescription = "Windows open, close, minimise and maximise instantly, without the zoom and fade animations.",
        Details = new TweakDetails(
            "Group Policy \"Do not allow window animations\": HKCU\\Software\\Policies\\Microsoft\\Windows\\DWM › DisallowAnimations = 1.",
            "Makes switching between windows and your game feel faster.",
            "Switch the tweak off and sign out: the animations come back.",
            [new SideEffect(SideEffectKind.Appearance, "Windows appear and disappear without animation."),
             new SideEffect(SideEffectKind.Other, "Because it's a policy, some Windows pages may say \"Some settings are managed by your organisation\".")],
            "\"Visual effects: best performance\" turns off menu, tooltip and taskbar animations too."),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe, Restart = RestartKind.SignOut,
        Flags = TweakFlags.PerUser | TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["animations", "visual effects", "minimise", "maximise", "snappier"],
        WhatCanHappen = [
            "Windows open and close instantly, which some people find abrupt.",
            "Windows may say some settings are managed by your organisation.",
        ],
        Values =
        [
            RegistryTweak.DWord("HKCU\\Software\\Policies\\Microsoft\\Windows\\DWM", "DisallowAnimations", 1),
        ],
    };

    // Turned off: the Customer Experience Improvement Program policy.
    public static RegistryTweak CeipOff { get; } = new()
    {
        Id = TweakId.Parse("gen.ceip-off"),
        Source = new TweakSource(Confidence.Documented,"Not set (policy not configured).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-icm#ceipenable",
             "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration"],
            "Windows 10 and 11"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralPrivacy,
        Name = "CEIP usage data off",
        ShortDescription = "Turns off the Customer Experience Improvement Program, which sends Microsoft data about how you use Windows.",
        CardDescription = "Turns off the Customer Experience Improvement Program, which tells Microsoft how you use Windows.",
        Details = new TweakDetails(
            "Group Policy \"Turn off Windows Customer Experience Improvement Program\": HKLM\\SOFTWARE\\Policies\\Microsoft\\SQMClient\\Windows › CEIPEnable = 0.",
            "Less usage data leaves your PC.",
            "Switch the tweak off: the policy value is removed again.",
            [new SideEffect(SideEffectKind.None, "None known.")],
            "Windows' main diagnostic data setting is separate (Settings › Privacy & security › Diagnostics & feedback)."),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["CEIP", "telemetry", "privacy", "SQM", "usage data"],
        WhatCanHappen = ["Nothing you'll notice: Windows works the same, and sends a little less usage data."],
        Values =
        [
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Policies\\Microsoft\\SQMClient\\Windows", "CEIPEnable", 0),
        ],
    };

    // Turned off by the two Windows AI policy switches.
    public static RegistryTweak RecallClickToDoOff { get; } = new()
    {
        Id = TweakId.Parse("gen.recall-click-to-do-off"),
        Source = new TweakSource(Confidence.Documented,"Not set: Recall saves nothing until you opt in; Click to Do is on.",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#disableaidataanalysis",
             "https://learn.microsoft.com/en-us/windows/client-management/manage-recall"],
            "Windows 11 24H2 and later (Copilot+ PCs)"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralCore,
        Name = "Recall and Click to Do off",
        ShortDescription = "Stops Recall saving snapshots of your screen and turns off Click to Do (Windows 11 AI features).",
        Details = new TweakDetails(
            "Group Policy (Windows AI): HKCU\\Software\\Policies\\Microsoft\\Windows\\WindowsAI › DisableAIDataAnalysis = 1 " +
            "(\"Turn off saving snapshots for use with Recall\") and DisableClickToDo = 1 (\"Disable Click to Do\").",
            "Recall regularly saves pictures of your screen. Some people don't want that, and it uses disk space and some CPU.",
            "Switch the tweak off and sign out: both policy values are removed again.",
            [new SideEffect(SideEffectKind.FeaturesStop, "Recall's timeline and Click to Do's actions on screen content stop working.")],
            "Only matters on Copilot+ PCs that have these features."),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe, Restart = RestartKind.SignOut,
        Flags = TweakFlags.PerUser | TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Recall", "Click to Do", "AI", "Copilot", "snapshots", "privacy"],
        AppliesWhen = s => s.Os.IsWin11 ? Applicability.Yes : Applicability.No(Loc.T("Recall and Click to Do are Windows 11 features.")),
        WhatCanHappen = [
            "Recall stops saving snapshots, so you can't search what was on your screen.",
            "Click to Do's actions on text and pictures stop working.",
            "Windows may say some settings are managed by your organisation.",
        ],
        Values =
        [
            RegistryTweak.DWord("HKCU\\Software\\Policies\\Microsoft\\Windows\\WindowsAI", "DisableAIDataAnalysis", 1),
            RegistryTweak.DWord("HKCU\\Software\\Policies\\Microsoft\\Windows\\WindowsAI", "DisableClickToDo", 1),
        ],
    };

    // Turned off: the "latest updates as soon as available" switch and
    // AllowExperimentation.
    public static RegistryTweak ExperimentalFeaturesOff { get; } = new()
    {
        Id = TweakId.Parse("gen.experimental-features-off"),
        Source = new TweakSource(Confidence.UnverifiedGain,"Off or not set.",
            ["https://support.microsoft.com/en-us/windows/get-windows-updates-as-soon-as-they-re-available-for-your-device-cad7b32b-001e-435b-9110-f18309b54168",
             "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-system#allowexperimentation"],
            "Windows 11"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralQualityOfLife,
        Name = "Experimental features off",
        ShortDescription = "Stops Windows trying out new features early on this PC. You still get every security and quality update.",
        Details = new TweakDetails(
            "HKLM\\SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings › IsContinuousInnovationOptedIn = 0 " +
            "(\"Get the latest updates as soon as they're available\" off) and HKLM\\SOFTWARE\\Microsoft\\PolicyManager\\current\\device\\System › " +
            "AllowExperimentation = 0.",
            "New features arriving early can change how Windows behaves before they're finished.",
            "Switch the tweak off: both values go back to what they were.",
            [new SideEffect(SideEffectKind.FeaturesStop, "New Windows features reach this PC a little later, with the normal monthly updates.")],
            "Security updates are not affected."),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["experimental", "experiments", "feature rollout", "latest updates", "insider"],
        AppliesWhen = s => s.Os.IsWin11 ? Applicability.Yes : Applicability.No(Loc.T("This switch is only in Windows 11.")),
        WhatCanHappen = [
            "New Windows features arrive later, with the normal monthly updates.",
            "Security updates are not delayed.",
        ],
        Values =
        [
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings", "IsContinuousInnovationOptedIn", 0),
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Microsoft\\PolicyManager\\current\\device\\System", "AllowExperimentation", 0),
        ],
    };

    // Turned off: the "Show first sign-in animation" policy.
    public static RegistryTweak FirstSignInAnimationOff { get; } = new()
    {
        Id = TweakId.Parse("gen.first-sign-in-animation-off"),
        Source = new TweakSource(Confidence.Documented,"Not set (new accounts see the animation).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowslogon#enablefirstlogonanimation",
             "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration"],
            "Windows 10 and 11"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralQualityOfLife,
        Name = "First sign-in animation off",
        ShortDescription = "Skips the first sign-in animation (\"Hi\" / \"We're getting things ready\") for new accounts on this PC.",
        Details = new TweakDetails(
            "Group Policy \"Show first sign-in animation\" off: HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System › " +
            "EnableFirstLogonAnimation = 0.",
            "You see a plain \"Preparing Windows\" screen instead of the animation, which can feel quicker.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.Appearance, "A plain screen instead of the welcome animation.")],
            "Windows still does the same setup work behind the screen."),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["first sign-in", "first logon", "animation", "hi", "getting things ready"],
        WhatCanHappen = ["After big updates you see a plain screen instead of the welcome animation."],
        Values =
        [
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableFirstLogonAnimation", 0),
        ],
    };

    // Turned off: the "Custom inking and typing dictionary" privacy switch.
    public static RegistryTweak InkingTypingPersonalisationOff { get; } = new()
    {
        Id = TweakId.Parse("gen.inking-typing-personalisation-off"),
        Source = new TweakSource(Confidence.Documented,"Set by your privacy choices during Windows setup.",
            ["https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services#bkmk-priv-ink",
             "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration"],
            "Windows 10 and 11"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralPrivacy,
        Name = "Typing personalisation off",
        ShortDescription = "Stops Windows building a personal dictionary from your typing and handwriting.",
        Details = new TweakDetails(
            "The Settings switch \"Custom inking and typing dictionary\" off: HKCU\\Software\\Microsoft\\InputPersonalization › " +
            "RestrictImplicitInkCollection = 1 and RestrictImplicitTextCollection = 1; HKCU\\Software\\Microsoft\\InputPersonalization\\TrainedDataStore › " +
            "HarvestContacts = 0; HKCU\\Software\\Microsoft\\Personalization\\Settings › AcceptedPrivacyPolicy = 0.",
            "Less of what you type and write is collected on the PC.",
            "Switch the tweak off: every value goes back to what it was.",
            [new SideEffect(SideEffectKind.FeaturesStop, "Typing suggestions and handwriting recognition learn less from you.")],
            null),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser | TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["inking", "typing", "handwriting", "dictionary", "personalisation", "privacy"],
        WhatCanHappen = ["Typing suggestions and handwriting recognition may be a little less accurate for you."],
        Values =
        [
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\InputPersonalization", "RestrictImplicitInkCollection", 1),
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\InputPersonalization", "RestrictImplicitTextCollection", 1),
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\InputPersonalization\\TrainedDataStore", "HarvestContacts", 0),
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\Personalization\\Settings", "AcceptedPrivacyPolicy", 0),
        ],
    };

    // Turned off: the "Online speech recognition" privacy switch.
    public static RegistryTweak OnlineSpeechRecognitionOff { get; } = new()
    {
        Id = TweakId.Parse("gen.online-speech-recognition-off"),
        Source = new TweakSource(Confidence.Documented,"Set by your privacy choices during Windows setup.",
            ["https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services#bkmk-priv-speech",
             "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#allowinputpersonalization"],
            "Windows 10 and 11"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralPrivacy,
        Name = "Online speech recognition off",
        ShortDescription = "Stops sending your voice to Microsoft's online speech service.",
        Details = new TweakDetails(
            "The Settings switch \"Online speech recognition\" off: HKCU\\Software\\Microsoft\\Speech_OneCore\\Settings\\OnlineSpeechPrivacy › HasAccepted = 0.",
            "Your voice isn't sent to Microsoft's servers.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.FeaturesStop, "Voice typing (Win+H) and apps that use Microsoft's online speech service stop understanding you.")],
            "Game voice chat (Discord, in-game) isn't affected."),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser | TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["speech", "voice", "dictation", "voice typing", "privacy"],
        WhatCanHappen = [
            "Voice typing (Win+H) and online voice features stop working.",
            "Game voice chat like Discord isn't affected.",
        ],
        Values =
        [
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\Speech_OneCore\\Settings\\OnlineSpeechPrivacy", "HasAccepted", 0),
        ],
    };

    // Disables Windows scheduled tasks that collect data. Each task is its
    // own choice.
    public static ScheduledTasksTweak ScheduledTasksOff { get; } = new()
    {
        Id = TweakId.Parse("gen.scheduled-tasks-off"),
        DefinitionVersion = 2,
        Source = new TweakSource(Confidence.Documented,"All enabled, where they exist.",
            ["https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration",
             "https://github.com/The-Virtual-Desktop-Team/Virtual-Desktop-Optimization-Tool/blob/main/2009/ConfigurationFiles/ScheduledTasks.json",
             "https://github.com/farag2/Sophia-Script-for-Windows"],
            "Windows 10 and 11"),
        Category = TweakCategory.General, Tab = TweakTab.GeneralPrivacy,
        Name = "Data-collection tasks off",
        ShortDescription = "Disables Windows tasks that collect compatibility, usage and feedback data. Untick any you want to keep.",
        Details = new TweakDetails(
            "Disables the ticked Windows scheduled tasks (Task Scheduler › Microsoft › Windows). Tasks that aren't on this PC are skipped. Nothing is deleted or edited.",
            "Less data is collected and sent, and these tasks no longer wake the PC to run.",
            "Switch the tweak off: exactly the tasks that were enabled are enabled again.",
            [new SideEffect(SideEffectKind.FeaturesStop, "Some Windows maintenance won't run: app compatibility checks, disk-check reports, feedback, the daily power-efficiency check and offline maps updates."),
             new SideEffect(SideEffectKind.Other, "A big Windows update may turn some of them back on.")],
            "These tasks run rarely and briefly."),
        Impact = Impact.NotForFps, Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Moderate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["scheduled tasks", "telemetry", "compatibility appraiser", "CEIP", "feedback", "privacy", "power efficiency", "AnalyzeSystem"],
        NoChangesReason = "None of these tasks are on this PC.",
        WhatCanHappen = [
            "Some Windows maintenance stops (compatibility checks, disk-check reports, feedback, energy diagnostics).",
            "Windows may offer the next big update later: it uses the compatibility data.",
            "Offline maps stop updating if you keep that task ticked.",
            "A big Windows update may turn some of them back on.",
        ],
        Tasks =
        [
            new TweakChoiceValue("\\Microsoft\\Windows\\Application Experience\\Microsoft Compatibility Appraiser", "Compatibility Appraiser (app compatibility data)"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Application Experience\\Microsoft Compatibility Appraiser Exp", "Compatibility Appraiser Exp (newer Windows 11)"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Application Experience\\ProgramDataUpdater", "Program Data Updater (app compatibility data)"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Customer Experience Improvement Program\\Consolidator", "CEIP Consolidator (usage data)"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Customer Experience Improvement Program\\UsbCeip", "USB CEIP (USB usage data)"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Autochk\\Proxy", "Autochk Proxy (disk-check data)"),
            new TweakChoiceValue("\\Microsoft\\Windows\\DiskDiagnostic\\Microsoft-Windows-DiskDiagnosticDataCollector", "Disk Diagnostic Data Collector"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Feedback\\Siuf\\DmClient", "Feedback client"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Feedback\\Siuf\\DmClientOnScenarioDownload", "Feedback client (scenario download)"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Windows Error Reporting\\QueueReporting", "Error reporting queue (sends saved crash reports)"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Maps\\MapsUpdateTask", "Offline maps updates"),
            new TweakChoiceValue("\\Microsoft\\Windows\\Power Efficiency Diagnostics\\AnalyzeSystem", "Power efficiency check (daily energy diagnostics)"),
        ],
    };
}
