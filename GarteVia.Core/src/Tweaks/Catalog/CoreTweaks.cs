/*
 * Defines the built-in General tweaks as static, read-only catalog entries, each built once by an
 * object initializer that sets its text, risk, restart kind, flags and what it changes: registry
 * values, service start types, a fixed change or a user-chosen update pause. Several entries carry
 * delegates that run later against a SystemInfo or TweakContext: AppliesWhen decides whether a
 * tweak is offered, BlockedWhen returns a reason shown to the user or null, and ConditionalValue
 * predicates pick which registry values are written on a given PC. Public helpers such as
 * HasSearchSuggestionSwitches, IsHomeEdition and PairedBluetoothDevices do the version, edition
 * and registry checks those delegates rely on. Static initializers run in textual order, so Added
 * must stay above every tweak, and All must stay below them, or its list would hold null entries.
 * All fifteen tweaks in All share the General category, the GeneralCore tab and the
 * ExcludeFromProfiles flag.
 */
namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The built-in tweak catalog.
/// </summary>
public static class CoreTweaks
{
    /// <summary>
    /// Every tweak initializer below reads this field. Static initializers run in textual order, so
    /// it must stay above them or each tweak would get the default DateOnly.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>Note for tweaks that set a Windows policy, so the change doesn't look like a bug.</summary>
    private const string ManagedNote =
        "Windows may say some settings are managed by your organisation.";

    /// <summary>Side effect for tweaks that need a restart.</summary>
    private static SideEffect RestartEffect =>
        new(SideEffectKind.Restart, "Takes effect after a restart.");

    /// <summary>
    /// Both values live in HKCU, hence the PerUser flag. The change applies from the next sign-in,
    /// which matches RestartKind.SignOut.
    /// </summary>
    public static RegistryTweak StartupDelayOff { get; } = new()
    {
        Id = TweakId.Parse("gen.startup-delay-off"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "Not set: Windows waits a few seconds after you sign in before starting startup apps.",
            Urls:
            [
                "https://github.com/ramensoftware/windhawk-mods/blob/main/mods/startup-app-delay-fix.wh.cpp",
                "https://github.com/agadiffe/WindowsMize",
                "https://www.elevenforum.com/t/enable-or-disable-delay-of-running-startup-apps-in-windows-11.9144/",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Startup delay for apps off",
        ShortDescription = "Your startup apps open as soon as you sign in, instead of Windows holding them back for a few seconds.",
        Details = new TweakDetails(
            WhatItChanges: "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize › " +
                "StartupDelayInMSec = 0 and WaitForIdleState = 0 (the key is created if it isn't there).",
            Why: "Windows waits after you sign in before it starts the apps in your startup list. " +
                "Without the wait, apps like Discord or Steam are ready sooner.",
            HowToUndo: "Switch the tweak off: both values (and the key, if we created it) are removed, and " +
                "the delay is back from your next sign-in.",
            SideEffects: [new(SideEffectKind.Other, "The first seconds after signing in can be busier while " +
                "all your startup apps open at once.")],
            HonestyNote: "Only startup apps are affected: services and scheduled tasks start as before."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["startup delay", "startup apps", "sign-in", "boot", "Serialize"],
        WhatCanHappen = ["Startup apps open right after you sign in.", "The first moments after signing in can feel busier."],
        Values =
        [
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize", "StartupDelayInMSec", 0),
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize", "WaitForIdleState", 0),
        ],
    };

    /// <summary>
    /// Each value is only written where its key already exists. On 32-bit Windows the WOW6432Node
    /// path is simply skipped, and with neither key present NoChangesReason is shown.
    /// </summary>
    public static ExistingKeyRegistryTweak ThumbnailCacheAutoCleanOff { get; } = new()
    {
        Id = TweakId.Parse("gen.thumbnail-cache-autoclean-off"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "Autorun 1: automatic maintenance clears the thumbnail cache.",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/win32/lwef/disk-cleanup",
                "https://github.com/farag2/Sophia-Script-for-Windows",
                "https://www.ghacks.net/2019/03/04/how-to-block-the-automatic-cleaning-of-windows-10s-thumbnail-cache/",
            ],
            AppliesTo: "Windows 10 (1709+) and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Thumbnail clean-up off",
        ShortDescription = "Stops Windows' automatic maintenance deleting picture and video thumbnails, " +
            "so folders don't have to make them again.",
        CardDescription = "Stops Windows' maintenance deleting picture and video thumbnails, so folders " +
            "don't have to rebuild them.",
        Details = new TweakDetails(
            WhatItChanges: "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VolumeCaches\\Thumbnail " +
                "Cache › Autorun = 0, and the same under WOW6432Node on 64-bit Windows. Only where the key " +
                "exists.",
            Why: "Automatic maintenance runs Disk Cleanup now and then and clears the thumbnail " +
                "cache. Folders full of pictures or videos then load their thumbnails slowly again.",
            HowToUndo: "Switch the tweak off: Autorun goes back to what it was.",
            SideEffects: [new(SideEffectKind.Other, "The thumbnail cache can grow over time (usually tens to " +
                "a few hundred MB). Disk Cleanup can still clear it when you choose.")],
            HonestyNote: "File Explorer just keeps the thumbnails it already made."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["thumbnails", "thumbnail cache", "Disk Cleanup", "File Explorer", "maintenance"],
        NoChangesReason = "Windows' thumbnail clean-up isn't on this PC.",
        WhatCanHappen = ["Folder thumbnails stay ready instead of being made again.",
            "The thumbnail cache uses a little more disk space over time."],
        Values =
        [
            RegistryTweak.DWord(
                "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VolumeCaches\\Thumbnail Cache",
                "Autorun", 0),
            RegistryTweak.DWord(
                "HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VolumeCaches\\Thumbnail Cache",
                "Autorun", 0),
        ],
    };

    /// <summary>
    /// This is written as a string value "1", not a DWORD, because that is the value's type under
    /// Control Panel\Desktop.
    /// </summary>
    public static RegistryTweak AutoEndTasks { get; } = new()
    {
        Id = TweakId.Parse("gen.auto-end-tasks"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "Not set (0): Windows lists the apps blocking shutdown and waits for you.",
            Urls:
            [
                "https://learn.microsoft.com/en-us/previous-versions/windows/it-pro/windows-server-2003/cc736867(v=ws.10)",
                "https://learn.microsoft.com/en-us/windows/win32/shutdown/shutdown-changes-for-windows-vista",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Auto-close blocking apps",
        ShortDescription = "Restart, shut down and sign out don't stop on \"This app is preventing shutdown\": " +
            "Windows closes those apps itself.",
        CardDescription = "Restart, shut down and sign out don't wait on \"This app is preventing shutdown\": " +
            "Windows closes those apps.",
        Details = new TweakDetails(
            WhatItChanges: "HKCU\\Control Panel\\Desktop › AutoEndTasks = \"1\" (a text value).",
            Why: "A frozen or forgotten app can hold up a restart until you click \"Shut down " +
                "anyway\". With this on, Windows ends it for you.",
            HowToUndo: "Switch the tweak off and sign out: the value goes back to what it was (usually not set).",
            SideEffects: [new(SideEffectKind.Other, "Unsaved work in an app that's still open when you shut " +
                "down is lost without a prompt.")],
            HonestyNote: "Apps still get Windows' usual few seconds to close by themselves first."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Moderate,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["shutdown", "restart", "frozen apps", "not responding", "AutoEndTasks", "hung apps"],
        WhatCanHappen = ["Unsaved work in an app that's still open at shutdown is lost, without asking.",
            "Restarts and shutdowns no longer stop to wait for you."],
        Values = [RegistryTweak.Str("HKCU\\Control Panel\\Desktop", "AutoEndTasks", "1")],
    };

    /// <summary>The September 2026 Windows update moved search-box suggestions to Settings switches:
    /// build 28000+ always has them; build 26100/26200 get them with UBR 9278.</summary>
    public static bool HasSearchSuggestionSwitches(GarteVia.Core.SystemModel.OsInfo os)
    {
        // Throws on a null OsInfo. Callers must pass a populated Os.
        ArgumentNullException.ThrowIfNull(os);
        // The "is 26100 or 26200" pattern binds before &&, so the UBR check only applies to those
        // two builds. For example, 26100.9278 and 28000.0 are true, while 26100.9277 and
        // 26300.9999 are false.
        return os.Build >= 28000
            || (os.Build is 26100 or 26200 && os.Ubr >= 9278);
    }

    /// <summary>
    /// The two SearchSettings values and the two older values use opposite conditions. On any one
    /// PC exactly one pair is written, never both and never neither.
    /// </summary>
    public static ConditionalRegistryTweak WebSearchOff { get; } = new()
    {
        Id = TweakId.Parse("gen.web-search-off"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "Web and Microsoft Store results on.",
            Urls:
            [
                "https://support.microsoft.com/en-us/servicing/os/windows-11/2026/08/kb5120998-windows-11-24h2-25h2-update",
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-windowsexplorer#disablesearchboxsuggestions",
                "https://github.com/agadiffe/WindowsMize",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Web results in Search off",
        ShortDescription = "Start and taskbar search show only what's on your PC: no Bing web results or " +
            "Store suggestions.",
        Details = new TweakDetails(
            WhatItChanges: "Windows 11 with the September 2026 update or newer: the Settings switches " +
                "Privacy & security › Search › \"Show suggested search results\": " +
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings › " +
                "IsWebSuggestionsEnabled = 0 and IsStoreSuggestionsEnabled = 0. Older Windows: Group Policy " +
                "\"Turn off display of recent search entries in the File Explorer search box\" " +
                "(HKCU\\Software\\Policies\\Microsoft\\Windows\\Explorer › DisableSearchBoxSuggestions = 1) " +
                "and HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Search › BingSearchEnabled = 0.",
            Why: "Start searches the web while you type, which sends what you type to Bing and " +
                "fills the list with results you didn't ask for.",
            HowToUndo: "Switch the tweak off and sign out: the values go back to what they were.",
            SideEffects: [
                new(SideEffectKind.FeaturesStop, "No web or Microsoft Store results in Start search. Apps, " +
                    "settings and files are still found."),
                new(SideEffectKind.Other, "On older Windows, File Explorer's search box stops suggesting " +
                    "your recent searches."),
            ],
            HonestyNote: "On older Windows this uses a policy, so Windows may say some settings are " +
                "managed by your organisation."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["Bing", "web search", "search", "Start menu", "suggestions", "privacy"],
        WhatCanHappen = ["Start search shows only apps, settings and files on your PC.",
            "On older Windows, File Explorer stops suggesting recent searches."],
        Values =
        [
            new ConditionalValue(RegistryTweak.DWord(
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings",
                "IsWebSuggestionsEnabled", 0),
                static s => HasSearchSuggestionSwitches(s.Os)),
            new ConditionalValue(RegistryTweak.DWord(
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings",
                "IsStoreSuggestionsEnabled", 0),
                static s => HasSearchSuggestionSwitches(s.Os)),
            new ConditionalValue(RegistryTweak.DWord(
                "HKCU\\Software\\Policies\\Microsoft\\Windows\\Explorer",
                "DisableSearchBoxSuggestions", 1),
                static s => !HasSearchSuggestionSwitches(s.Os)),
            new ConditionalValue(RegistryTweak.DWord(
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Search",
                "BingSearchEnabled", 0),
                static s => !HasSearchSuggestionSwitches(s.Os)),
        ],
    };

    /// <summary>
    /// The ternary covers the whole &amp;&amp; expression: not Windows 11, or a build below the
    /// listed ones, gives No. Examples: 22631.4870 → Yes, 22621.4869 → No, 26100.0 → Yes, 22000 →
    /// No.
    /// </summary>
    public static RegistryTweak PaintAiOff { get; } = new()
    {
        Id = TweakId.Parse("gen.paint-ai-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "Not set (the features are available).",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#disablecocreator",
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#disableimagecreator",
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#disablegenerativefill",
            ],
            AppliesTo: "Windows 11 22H2 (22621.4870) and later"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Paint AI features off",
        ShortDescription = "Turns off Cocreator, Image Creator and Generative fill in Paint.",
        Details = new TweakDetails(
            WhatItChanges: "Group Policy (Paint): HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion" +
                "\\Policies\\Paint › DisableCocreator = 1, DisableImageCreator = 1 and " +
                "DisableGenerativeFill = 1.",
            Why: "These features send your drawing or your words to Microsoft's AI service. If " +
                "you don't use them, they can be switched off.",
            HowToUndo: "Switch the tweak off: the three policy values are removed again.",
            SideEffects: [new(SideEffectKind.FeaturesStop, "Paint's AI buttons stop working or disappear " +
                "the next time Paint opens.")],
            HonestyNote: "Only Paint is affected."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Paint", "Cocreator", "Image Creator", "Generative fill", "AI"],
        AppliesWhen = static s => s.Os.IsWin11
            && (s.Os.Build >= 26100 || (s.Os.Build is 22621 or 22631 && s.Os.Ubr >= 4870))
            ? Applicability.Yes
            : Applicability.No(GarteVia.Core.Localization.Loc.T(
                "Needs Windows 11 version 22H2 or later with the February 2025 update.")),
        WhatCanHappen = ["Cocreator, Image Creator and Generative fill no longer work in Paint.", ManagedNote],
        Values =
        [
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint",
                "DisableCocreator", 1),
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint",
                "DisableImageCreator", 1),
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Paint",
                "DisableGenerativeFill", 1),
        ],
    };

    /// <summary>
    /// These are machine-wide policies under HKLM, so unlike the HKCU tweaks there is no PerUser
    /// flag. No Restart is set because Edge reads them on its next start.
    /// </summary>
    public static RegistryTweak EdgeBackgroundOff { get; } = new()
    {
        Id = TweakId.Parse("gen.edge-background-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "Not set: startup boost may be on; background mode starts off.",
            Urls:
            [
                "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/startupboostenabled",
                "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/backgroundmodeenabled",
            ],
            AppliesTo: "Windows 10 and 11 with Microsoft Edge 88 or later"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Edge background running off",
        ShortDescription = "Stops Microsoft Edge starting when you sign in and running on after you close it. " +
            "Edge stays installed.",
        Details = new TweakDetails(
            WhatItChanges: "Microsoft Edge policies: HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge › " +
                "StartupBoostEnabled = 0 and BackgroundModeEnabled = 0.",
            Why: "Startup boost keeps Edge running from sign-in so it opens faster, and background " +
                "mode keeps extensions running after the last window closes. Both use memory while you play.",
            HowToUndo: "Switch the tweak off: both policy values are removed and Edge decides again.",
            SideEffects:
            [
                new(SideEffectKind.Other, "Edge shows \"Your browser is managed by your organization\" while " +
                    "these policies are set."),
                new(SideEffectKind.Other, "Edge takes a moment longer to open the first time after you sign in."),
            ],
            HonestyNote: "It frees some memory if you don't keep Edge open. Edge isn't removed."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Edge", "Microsoft Edge", "startup boost", "background", "browser"],
        WhatCanHappen = [
            "Edge opens a little slower the first time after you sign in.",
            "Edge extensions stop running once Edge is closed.",
            "Edge says it is managed by your organisation.",
        ],
        Values =
        [
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge", "StartupBoostEnabled", 0),
            RegistryTweak.DWord("HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge", "BackgroundModeEnabled", 0),
        ],
    };

    /// <summary>
    /// Services lists service names, not display names. Only services present on the PC are
    /// changed, and if none are present NoChangesReason is shown.
    /// </summary>
    public static ServiceStartTweak PrintingServicesOff { get; } = new()
    {
        Id = TweakId.Parse("gen.printing-services-off"),
        Source = new TweakSource(
            Confidence.UnverifiedGain,
            "Spooler Automatic; PrintNotify Manual.",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services",
                "https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
                "https://github.com/djdallmann/GamingPCSetup/blob/master/CONTENT/DOCS/SERVICES/README.md",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Printing services off",
        ShortDescription = "Disables the Print Spooler and printer notifications. Only for PCs that never print.",
        Details = new TweakDetails(
            WhatItChanges: "Services Spooler (Print Spooler) and PrintNotify (Printer Extensions and " +
                "Notifications) → Disabled. Only services on this PC are changed.",
            Why: "If you never print, the print services sit in memory doing nothing. The Print " +
                "Spooler has also had serious security holes, so less running is better.",
            HowToUndo: "Switch the tweak off and restart: both services get back their exact start type. " +
                "Backups & Fixes › Fixes › Fax & printing also puts them back.",
            SideEffects: [new(SideEffectKind.FeaturesStop, "You can't print, and \"Microsoft Print to PDF\" " +
                "stops working."), RestartEffect],
            HonestyNote: "It frees a few MB of memory."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["print", "printer", "Print Spooler", "services", "PDF"],
        NoChangesReason = "The printing services aren't on this PC.",
        WhatCanHappen = ["Printing and \"Microsoft Print to PDF\" stop working until you undo.",
            "Needs a restart."],
        Services = ["Spooler", "PrintNotify"],
    };

    /// <summary>
    /// The false argument means reserved storage is disabled. Undo enables it again. Windows can
    /// refuse while an update installs, so this tweak can fail even when everything else is
    /// correct.
    /// </summary>
    public static FixedChangeTweak ReservedStorageOff { get; } = new()
    {
        Id = TweakId.Parse("gen.reserved-storage-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "On for PCs that came with Windows 10 1903 or later; often off on upgraded PCs.",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/dism-storage-reserve",
                "https://learn.microsoft.com/en-us/powershell/module/dism/set-windowsreservedstoragestate",
            ],
            AppliesTo: "Windows 10 (2004+) and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Reserved storage off",
        ShortDescription = "Frees the space (often about 7 GB) Windows keeps aside on your system drive for updates.",
        Details = new TweakDetails(
            WhatItChanges: "Windows' reserved storage → Disabled " +
                "(DISM /Online /Set-ReservedStorageState /State:Disabled).",
            Why: "Windows keeps several GB of your system drive aside so updates always have room. " +
                "On a small SSD you may want that space for games.",
            HowToUndo: "Switch the tweak off: reserved storage is turned back on (DISM /State:Enabled), as it was.",
            SideEffects: [
                new(SideEffectKind.Other, "If the drive gets nearly full, Windows updates can fail until you free some space."),
                new(SideEffectKind.Other, "Windows may only release the space after its next update."),
            ],
            HonestyNote: "Windows refuses while an update is being installed: restart, then try again."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.MoreDiskSpace,
        Risk = Risk.Moderate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["reserved storage", "disk space", "DISM", "updates", "SSD", "free space"],
        WhatCanHappen = ["You get several GB back on your system drive.",
            "Updates can fail if the drive becomes nearly full.",
            "Windows refuses while an update is installing: restart, then try again."],
        Changes = [new GarteVia.Core.Changes.ReservedStorageChange(false)],
    };

    /// <summary>
    /// Only the WSearch service is touched. The restart is needed before the changed start type
    /// takes effect for this session's running indexer.
    /// </summary>
    public static ServiceStartTweak SearchIndexingOff { get; } = new()
    {
        Id = TweakId.Parse("gen.search-indexing-off"),
        Source = new TweakSource(
            Confidence.UnverifiedGain,
            "Automatic (delayed start).",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/win32/search/-search-3x-wds-overview",
                "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration",
                "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Search indexing off",
        ShortDescription = "Stops Windows Search indexing your files. File search gets slower; finding apps and " +
            "settings still works.",
        Details = new TweakDetails(
            WhatItChanges: "Service WSearch (Windows Search) → Disabled.",
            Why: "The indexer reads your files in the background to keep its index up to date, which " +
                "can mean disk and CPU activity at the wrong moment.",
            HowToUndo: "Switch the tweak off and restart: the service gets back its exact start type (usually " +
                "Automatic, delayed start).",
            SideEffects: [new(SideEffectKind.FeaturesStop, "Searching files, their contents and classic Outlook " +
                "mail gets slow or incomplete."), RestartEffect],
            HonestyNote: "The indexer already slows down while you use the PC, so this helps most on " +
                "slow hard drives."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["search", "indexing", "indexer", "WSearch", "SearchIndexer"],
        NoChangesReason = "Windows Search isn't on this PC.",
        WhatCanHappen = [
            "Searching files and their contents gets slower and may miss things.",
            "Classic Outlook search and apps that use the index (like Photos) work less well.",
            "Needs a restart.",
        ],
        Services = ["WSearch"],
    };

    /// <summary>Number of Bluetooth devices Windows has paired with, read from the registry.</summary>
    public static int PairedBluetoothDevices(GarteVia.Core.Machine.IRegistryReader registry)
    {
        // Throws on a null reader.
        ArgumentNullException.ThrowIfNull(registry);

        // The result is the sum of entries under the classic pairing list and the Bluetooth LE
        // enumeration, both read in the native 64-bit view. A device listed in both counts twice.
        // Callers only test for more than zero, so that doesn't matter.
        return registry.GetSubKeyNames(
                   GarteVia.Core.Abstractions.RegistryPath.Parse(
                       "HKLM\\SYSTEM\\CurrentControlSet\\Services\\BTHPORT\\Parameters\\Devices",
                       GarteVia.Core.Abstractions.RegistryViewKind.Native64)).Count
               + registry.GetSubKeyNames(
                   GarteVia.Core.Abstractions.RegistryPath.Parse(
                       "HKLM\\SYSTEM\\CurrentControlSet\\Enum\\BTHLE",
                       GarteVia.Core.Abstractions.RegistryViewKind.Native64)).Count;
    }

    /// <summary>
    /// Assigned as BluetoothServicesOff.BlockedWhen, so it takes the TweakContext the caller
    /// supplies and reads the registry through context.Machine.Registry. The count comes from
    /// PairedBluetoothDevices, which adds the subkeys under both device lists. For example, one
    /// classic pairing and no LE entries gives 1, which is greater than zero and returns the
    /// localized paired-devices message. Zero entries in both lists gives 0 and returns null. The
    /// check is repeated on every evaluation, so pairing or removing a device changes the result
    /// the next time availability is asked for.
    /// </summary>
    private static string? BluetoothInUse(TweakContext context)
    {
        // Only access and I/O failures are caught. Any other exception propagates to the caller.
        try
        {
            // A non-null return blocks the tweak, and the string is shown to the user. Null means
            // no paired device was found and the tweak may be offered.
            return PairedBluetoothDevices(context.Machine.Registry) > 0
                ? GarteVia.Core.Localization.Loc.T(
                    "Bluetooth devices are paired with this PC. If you really don't use Bluetooth, remove them in Settings › Bluetooth & devices first.")
                : null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
            or IOException)
        {
            // A failed check still returns a message, so the tweak stays blocked when pairing
            // can't be confirmed. It is never offered on an unknown state.
            return GarteVia.Core.Localization.Loc.T(
                "Couldn't check whether Bluetooth devices are paired with this PC.");
        }
    }

    /// <summary>
    /// BlockedWhen runs a registry read every time availability is evaluated. Its result, not the
    /// Services list, decides whether the tweak is offered.
    /// </summary>
    public static ServiceStartTweak BluetoothServicesOff { get; } = new()
    {
        Id = TweakId.Parse("gen.bluetooth-services-off"),
        Source = new TweakSource(
            Confidence.UnverifiedGain,
            "Manual (they start only when Bluetooth is used).",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services",
                "https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server",
                "https://github.com/agadiffe/WindowsMize",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Bluetooth services off",
        ShortDescription = "Disables Windows' Bluetooth services. Only offered when no Bluetooth device is paired.",
        Details = new TweakDetails(
            WhatItChanges: "Services bthserv (Bluetooth Support), BTAGService (Bluetooth Audio Gateway) and " +
                "BthAvctpSvc (AVCTP, media controls) → Disabled. Not offered while a Bluetooth device is " +
                "paired.",
            Why: "If you never use Bluetooth, its services can be switched off.",
            HowToUndo: "Switch the tweak off and restart: each service gets back its exact start type. " +
                "Backups & Fixes › Fixes › Bluetooth also puts them back.",
            SideEffects: [new(SideEffectKind.FeaturesStop, "Bluetooth stops working: you can't pair or use " +
                "Bluetooth headsets, controllers, mice or keyboards."), RestartEffect],
            HonestyNote: "These services only start when Bluetooth is used."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Bluetooth", "services", "bthserv", "BTAGService", "headset"],
        NoChangesReason = "The Bluetooth services aren't on this PC.",
        BlockedWhen = BluetoothInUse,
        WhatCanHappen = ["Bluetooth stops working: no Bluetooth headsets, controllers, mice or keyboards.",
            "Needs a restart."],
        Services = ["bthserv", "BTAGService", "BthAvctpSvc"],
    };

    /// <summary>
    /// Assigned as CopilotOff.AppliesWhen. It maps the OS build, the Windows 11 flag and the update
    /// revision to Yes or a localized reason. Worked cases: build 26100 gives No with the uninstall
    /// hint whatever the other fields say. A Windows 11 build of 22631 gives Yes. A Windows 11
    /// build of 22000 gives No with the Windows 11 message. A Windows 10 build of 19045 with Ubr
    /// 3758 gives Yes, while 19045 with Ubr 3757, or 19041 with any Ubr, falls to the last arm and
    /// gives No.
    /// </summary>
    private static Applicability CopilotApplies(GarteVia.Core.SystemModel.SystemInfo s)
    {
        // Only a null Os is handled below. The SystemInfo itself is dereferenced here, so a null s
        // throws instead. The local is used by the null test and then by the switch and its when
        // clauses, so Os is read once for the whole decision.
        var os = s.Os;
        // A missing Os is answered with "No" instead of an exception, so the card still renders on
        // a PC whose OS details weren't read.
        if (os is null)
            return Applicability.No(GarteVia.Core.Localization.Loc.T(
                "This Windows version doesn't have Copilot."));
        // Arm order matters. ">= 26100" must come before the Windows 11 arm, or 24H2 and later
        // would be reported as applicable. The IsWin11 arms must come before the Windows 10 builds
        // so a Windows 11 build can't fall through to them.
        return os.Build switch
        {
            >= 26100 => Applicability.No(GarteVia.Core.Localization.Loc.T(
                "On Windows 11 24H2 and later, Copilot is a normal app: uninstall it in Settings › Apps › Installed apps if you don't want it.")),
            >= 22621 when os.IsWin11 => Applicability.Yes,                    // 22H2 / 23H2
            _ when os.IsWin11 => Applicability.No(GarteVia.Core.Localization.Loc.T(
                "This Windows 11 version doesn't have Copilot.")),
            19044 or 19045 when os.Ubr >= 3758 => Applicability.Yes,
            _ => Applicability.No(GarteVia.Core.Localization.Loc.T(
                "This Windows version doesn't have Copilot.")),
        };
    }

    /// <summary>
    /// Both values are in HKCU and apply per user. Availability comes from CopilotApplies, not from
    /// these values.
    /// </summary>
    public static RegistryTweak CopilotOff { get; } = new()
    {
        Id = TweakId.Parse("gen.copilot-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "Not set (Copilot available; taskbar button on).",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/client-management/manage-windows-copilot",
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#turnoffwindowscopilot",
            ],
            AppliesTo: "Windows 10 22H2 and Windows 11 22H2/23H2"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Copilot off",
        ShortDescription = "Turns off Copilot in Windows and hides its taskbar button.",
        Details = new TweakDetails(
            WhatItChanges: "Group Policy \"Turn off Windows Copilot\": " +
                "HKCU\\Software\\Policies\\Microsoft\\Windows\\WindowsCopilot › TurnOffWindowsCopilot = 1, " +
                "and the taskbar switch " +
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced › ShowCopilotButton = 0.",
            Why: "If you don't use Copilot, its button and side panel are one less thing on screen.",
            HowToUndo: "Switch the tweak off and sign out: both values go back to what they were.",
            SideEffects: [new(SideEffectKind.FeaturesStop, "Copilot in Windows and its shortcut (Win+C) stop opening Copilot.")],
            HonestyNote: "On Windows 11 24H2 and later Copilot is a normal app instead: uninstall it " +
                "from Settings › Apps if you don't want it."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["Copilot", "AI", "taskbar", "Win+C", "assistant"],
        AppliesWhen = CopilotApplies,
        WhatCanHappen = ["Copilot in Windows and its taskbar button go away.", ManagedNote],
        Values =
        [
            RegistryTweak.DWord("HKCU\\Software\\Policies\\Microsoft\\Windows\\WindowsCopilot",
                "TurnOffWindowsCopilot", 1),
            RegistryTweak.DWord("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced",
                "ShowCopilotButton", 0),
        ],
    };

    /// <summary>
    /// Only the existence of the GamingServices service key is checked, not whether it runs. Any
    /// installed copy blocks the tweak.
    /// </summary>
    private static string? GamingServicesInstalled(TweakContext context)
        => context.Machine.Registry.KeyExists(ServiceStartTweak.Key("GamingServices"))
            ? GarteVia.Core.Localization.Loc.T(
                "Gaming Services (the Xbox app and PC Game Pass) is installed on this PC, and it needs these services.")
            : null;

    /// <summary>
    /// Blocked while Gaming Services is installed, because those apps depend on these three
    /// services.
    /// </summary>
    public static ServiceStartTweak XboxServicesOff { get; } = new()
    {
        Id = TweakId.Parse("gen.xbox-services-off"),
        Source = new TweakSource(
            Confidence.UnverifiedGain,
            "Manual (they start only when a game uses Xbox services).",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services",
                "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration",
                "https://github.com/agadiffe/WindowsMize",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Xbox services off",
        ShortDescription = "Disables the Xbox sign-in, cloud save and networking services. Only offered when the " +
            "Xbox app and Game Pass aren't installed.",
        CardDescription = "Disables Xbox sign-in, cloud save and networking services. Only offered without the " +
            "Xbox app or Game Pass.",
        Details = new TweakDetails(
            WhatItChanges: "Services XblAuthManager (Xbox Live Auth Manager), XblGameSave (Xbox Live Game Save) " +
                "and XboxNetApiSvc (Xbox Live Networking) → Disabled. Not offered while Gaming Services " +
                "(Xbox app, PC Game Pass) is installed. Xbox controllers keep working.",
            Why: "If you don't play games that use Xbox services, these services can be switched off.",
            HowToUndo: "Switch the tweak off and restart: each service gets back its exact start type.",
            SideEffects: [new(SideEffectKind.FeaturesStop, "Games that sign in to Xbox (including many " +
                "Microsoft games on Steam) can't sign in, sync cloud saves or join Xbox parties."), RestartEffect],
            HonestyNote: "These services only start when a game uses Xbox services."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Xbox", "Xbox Live", "services", "Game Pass", "XblAuthManager", "cloud saves"],
        NoChangesReason = "The Xbox services aren't on this PC.",
        BlockedWhen = GamingServicesInstalled,
        WhatCanHappen = ["Games that use Xbox sign-in can't sign in or sync cloud saves.",
            "Xbox party chat and multiplayer through Xbox services stop working.", "Needs a restart."],
        Services = ["XblAuthManager", "XblGameSave", "XboxNetApiSvc"],
    };

    /// <summary>True on Windows Home editions, where the drivers-with-Windows-Update Group Policy doesn't exist.</summary>
    public static bool IsHomeEdition(GarteVia.Core.SystemModel.OsInfo os)
    {
        // Throws on a null OsInfo.
        ArgumentNullException.ThrowIfNull(os);
        // Any edition id starting with "Core" counts as Home, compared case-insensitively, so the
        // Core variants match too. A null EditionId gives false, so the policy value is still
        // written.
        return os.EditionId?.StartsWith("Core", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// The first value has no condition and is written on every edition. Only the policy value is
    /// skipped on Home.
    /// </summary>
    public static ConditionalRegistryTweak DriverUpdatesOff { get; } = new()
    {
        Id = TweakId.Parse("gen.driver-updates-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "SearchOrderConfig 1; the policy isn't set (drivers come with Windows Update).",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-update#excludewudriversinqualityupdate",
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-devicesetup",
                "https://github.com/ChrisTitusTech/winutil",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Automatic driver updates off",
        ShortDescription = "Stops Windows Update installing drivers, so a graphics driver you installed isn't " +
            "swapped behind your back.",
        CardDescription = "Stops Windows Update installing drivers, so the graphics driver you chose isn't " +
            "swapped behind your back.",
        Details = new TweakDetails(
            WhatItChanges: "Device installation settings \"Automatically download manufacturers' apps and " +
                "custom icons\" → No: HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\DriverSearching › " +
                "SearchOrderConfig = 0. On Pro, Enterprise and Education also the Group Policy \"Do not " +
                "include drivers with Windows Updates\": " +
                "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate › " +
                "ExcludeWUDriversInQualityUpdate = 1.",
            Why: "Windows Update sometimes replaces a graphics or audio driver you installed " +
                "yourself with an older or different one.",
            HowToUndo: "Switch the tweak off: both values go back to what they were.",
            SideEffects: [
                new(SideEffectKind.FeaturesStop, "You update drivers yourself (graphics, chipset, Wi-Fi, " +
                    "Bluetooth) from the maker's website."),
                new(SideEffectKind.Other, "On Windows Home only the first setting exists, so Windows Update " +
                    "can still offer some drivers."),
            ],
            HonestyNote: "Security and quality updates install as normal; only drivers are left out."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.KeepsYourSettings,
        Risk = Risk.Moderate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["drivers", "driver updates", "Windows Update", "graphics driver", "SearchOrderConfig"],
        WhatCanHappen = ["Windows Update stops installing drivers: you update them yourself.",
            "A new device may need its driver from the maker's website.",
            "On Windows Home, Windows Update may still install some drivers.", ManagedNote],
        Values =
        [
            new ConditionalValue(RegistryTweak.DWord(
                "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\DriverSearching",
                "SearchOrderConfig", 0)),
            new ConditionalValue(RegistryTweak.DWord(
                "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate",
                "ExcludeWUDriversInQualityUpdate", 1),
                static s => !IsHomeEdition(s.Os)),
        ],
    };

    /// <summary>
    /// The value name is the literal text "01", not a number. Keep the leading zero.
    /// </summary>
    public static RegistryTweak StorageSenseOff { get; } = new()
    {
        Id = TweakId.Parse("gen.storage-sense-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "Off (0) until the drive runs low on space or you turn it on.",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/remote-desktop-services-vdi-optimize-configuration",
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-storage#allowstoragesenseglobal",
                "https://github.com/agadiffe/WindowsMize",
            ],
            AppliesTo: "Windows 10 (1903+) and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Storage Sense off",
        ShortDescription = "Stops Storage Sense deleting temporary files, Recycle Bin items and old downloads " +
            "by itself.",
        Details = new TweakDetails(
            WhatItChanges: "Settings › System › Storage › Storage Sense off: " +
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\" +
                "StoragePolicy › 01 = 0.",
            Why: "Storage Sense can start cleaning at a busy moment, and it can delete files you " +
                "meant to keep in the Recycle Bin or Downloads.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.Other, "Temporary files and the Recycle Bin are only cleaned " +
                "when you do it (the Cleaner page can help).")],
            HonestyNote: "It's off on most PCs already; this makes sure."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.KeepsYourSettings,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["Storage Sense", "cleanup", "temporary files", "Recycle Bin", "Downloads"],
        WhatCanHappen = ["Nothing is deleted automatically: clean up yourself when the drive gets full."],
        Values =
        [
            RegistryTweak.DWord(
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\StoragePolicy",
                "01", 0),
        ],
    };

    /// <summary>
    /// This tweak carries no Values or Services. The pause length is chosen by the user, and
    /// NoChangesReason covers the case where none has been picked yet.
    /// </summary>
    public static WindowsUpdatePauseTweak WindowsUpdatePause { get; } = new()
    {
        Id = TweakId.Parse("gen.windows-update-pause"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "Not set (updates aren't paused).",
            Urls:
            [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-update#pausequalityupdatesstarttime",
                "https://github.com/cschneegans/unattend-generator/blob/master/resource/PauseWindowsUpdate.xml",
                "https://github.com/jdhitsolutions/WindowsUpdateSetting",
            ],
            AppliesTo: "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralCore,
        Name = "Pause Windows Update",
        ShortDescription = "Pauses Windows updates for 1 to 5 weeks, the same as Settings › Windows Update " +
            "› Pause updates. They resume by themselves.",
        CardDescription = "Pauses Windows updates for 1 to 5 weeks, like Settings › Windows Update › Pause. " +
            "They resume by themselves.",
        Details = new TweakDetails(
            WhatItChanges: "The pause dates Settings writes, under " +
                "HKLM\\SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings: PauseUpdatesStartTime, " +
                "PauseFeatureUpdatesStartTime and PauseQualityUpdatesStartTime = now; " +
                "PauseUpdatesExpiryTime, PauseFeatureUpdatesEndTime and PauseQualityUpdatesEndTime = the " +
                "end of the pause (5 weeks at most, Windows' own limit). Never extended automatically.",
            Why: "Stops an update downloading or restarting the PC during a tournament, a long " +
                "session or right before a match.",
            HowToUndo: "Switch the tweak off: the pause is removed (like Resume updates) and Windows Update " +
                "checks for updates again.",
            SideEffects: [
                new(SideEffectKind.Other, "Security updates wait too until the pause ends, so don't keep " +
                    "pausing."),
                new(SideEffectKind.Other, "When the pause ends, Windows installs the waiting updates before " +
                    "it lets you pause again."),
            ],
            HonestyNote: "This is Windows' official pause, never a permanent block: updates resume by " +
                "themselves when it ends."),
        Impact = Impact.Situational,
        Risk = Risk.Moderate,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Windows Update", "pause updates", "updates", "restart", "tournament"],
        NoChangesReason = "Choose how long to pause first.",
        AppliesWhen = static s => s.Security.IsManaged
            ? Applicability.No(GarteVia.Core.Localization.Loc.T(
                "Your organisation manages Windows Update on this PC."))
            : Applicability.Yes,
        WhatCanHappen = [
            "No Windows updates, including security fixes, until the pause ends.",
            "When it ends, Windows installs the waiting updates and may need a restart.",
            "Windows may ask you to install updates before you can pause again.",
        ],
    };

    /// <summary>Every tweak in this catalog.</summary>
    public static IReadOnlyList<ITweak> All { get; } =
    [
        StartupDelayOff,
        ThumbnailCacheAutoCleanOff,
        AutoEndTasks,
        WebSearchOff,
        PaintAiOff,
        EdgeBackgroundOff,
        PrintingServicesOff,
        ReservedStorageOff,
        SearchIndexingOff,
        BluetoothServicesOff,
        CopilotOff,
        XboxServicesOff,
        DriverUpdatesOff,
        StorageSenseOff,
        WindowsUpdatePause,
    ];
}
