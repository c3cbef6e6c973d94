/*
 * Builds a fixed catalogue of Windows quality-of-life tweaks, one tweak object per public static
 * property, each filled in by an object initialiser the first time the class is used. Most are
 * RegistryTweak instances whose Values list the registry writes. WidgetsOff pairs each value with
 * an OS test, and Wallpaper has no Values but a BlockedWhen check instead. AppliesWhen and
 * ManualWhen lambdas receive a system snapshot and read its Os and Security parts. All gathers the
 * fourteen tweaks in catalogue order, which differs from declaration order, and must stay last
 * because static initialisers run top to bottom.
 */
using GarteVia.Core.Changes;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// General: things that make Windows quicker to use, for people who live in
/// it all day. None of them are really about gaming; that's said on each
/// card.
/// </summary>
public static class QolTweaks
{
    // When the first tweaks here were added.
    private static readonly DateOnly Added = new(2026, 10, 2);

    // Several tweaks here write under this Explorer folder.
    private const string ExplorerAdvanced = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Shared reference entry used in several Source lists below: ShowFileExtensions,
    /// ShowHiddenFiles, ExplorerOpensThisPc, ClassicContextMenu, SuggestedAppInstallsOff and
    /// TipsOff. Changing it changes the cited references of all six at once. Being a const, its
    /// value exists before any static initialiser runs, so unlike the DateOnly fields it can sit
    /// anywhere in the class without affecting initialisation.
    /// </summary>
    private const string Win11Debloat = "https://github.com/Raphire/Win11Debloat";

    /// <summary>
    /// Writes one DWord, HideFileExt = 0, under the shared ExplorerAdvanced path, and the Source
    /// text records the untouched state as 1. The WhatItChanges string spells the path out
    /// literally instead of using the constant, so a change to ExplorerAdvanced must be copied into
    /// this text by hand. Added reads the static field declared above. Static initialisers run in
    /// textual order, so moving that field below this property would leave this tweak with
    /// default(DateOnly). The flags mark it as per user, matching its HKCU path.
    /// </summary>
    public static RegistryTweak ShowFileExtensions { get; } = new()
    {
        Id = TweakId.Parse("gen.show-file-extensions"),
        Source = new(Confidence.CommunityVerified, "Hidden (HideFileExt 1).", [
            Win11Debloat,
            "https://github.com/farag2/Sophia-Script-for-Windows",
            "https://github.com/valleyofdoom/PC-Tuning"
        ], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Show file extensions",
        ShortDescription = "File Explorer shows the end of every file name (.exe, .pdf, .zip), so you can see what a file really is.",
        Details = new(
            WhatItChanges: @"File Explorer › View › Show › File name extensions on: HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced › HideFileExt = 0.",
            Why: "A file called \"setup.pdf.exe\" looks like \"setup.pdf\" when extensions are hidden. Seeing the extension helps you spot files that aren't what they pretend to be.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.Appearance, "File names show their extension. Open File Explorer windows update when you press F5.")],
            HonestyNote: null),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["file extensions", "File Explorer", "show extensions", ".exe", "security"],
        // Explorer picks the setting up when it opens a folder, not while one
        // is already open.
        PostActions = [PostAction.RefreshShell],
        WhatCanHappen = ["File names show their extension, like photo.jpg."],
        Values = [RegistryTweak.DWord(ExplorerAdvanced, "HideFileExt", 0)]
    };

    /// <summary>
    /// Same shape as ShowFileExtensions: one DWord under ExplorerAdvanced, here Hidden = 1, with
    /// the Source text giving 2 as the "not shown" value. Only this one value is written. That is
    /// why the card can say protected system files stay hidden: no second setting for them is
    /// touched here. RefreshShell follows, as on the extensions tweak. The first Source reference
    /// is the shared constant and the second is a literal string, so only the first follows a
    /// change to that constant.
    /// </summary>
    public static RegistryTweak ShowHiddenFiles { get; } = new()
    {
        Id = TweakId.Parse("gen.show-hidden-files"),
        Source = new(Confidence.CommunityVerified, "Not shown (Hidden 2).",
            [Win11Debloat, "https://github.com/farag2/Sophia-Script-for-Windows"], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Show hidden files",
        ShortDescription = "File Explorer shows hidden files and folders, like AppData. Protected Windows files stay hidden.",
        Details = new(
            WhatItChanges: @"File Explorer › View › Show › Hidden items on: HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced › Hidden = 1. Protected operating system files stay hidden.",
            Why: "Game settings, saves and mods are often in hidden folders such as AppData.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.Appearance, "Hidden files and folders appear slightly faded in File Explorer.")],
            HonestyNote: null),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["hidden files", "AppData", "File Explorer", "show hidden"],
        PostActions = [PostAction.RefreshShell],
        WhatCanHappen = ["Hidden folders like AppData appear in File Explorer."],
        Values = [RegistryTweak.DWord(ExplorerAdvanced, "Hidden", 1)]
    };

    /// <summary>
    /// Writes LaunchTo = 1 under ExplorerAdvanced. The Source text says the value is normally
    /// absent, with Windows choosing Home on 11 or Quick access on 10, so undo returns to an unset
    /// value rather than a number. Unlike the two tweaks above, it declares no PostActions, and its
    /// side-effect text speaks only of new File Explorer windows. Keywords include the raw value
    /// name LaunchTo, so a search for the registry name also finds this card.
    /// </summary>
    public static RegistryTweak ExplorerOpensThisPc { get; } = new()
    {
        Id = TweakId.Parse("gen.explorer-opens-this-pc"),
        Source = new(Confidence.CommunityVerified,
            "Not set: Home (Windows 11) or Quick access (Windows 10).",
            [Win11Debloat, "https://github.com/farag2/Sophia-Script-for-Windows", "https://github.com/ChrisTitusTech/winutil"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "File Explorer opens to This PC",
        ShortDescription = "File Explorer opens on This PC (your drives) instead of Home or Quick access.",
        Details = new(
            WhatItChanges: @"Folder Options › Open File Explorer to › This PC: HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced › LaunchTo = 1.",
            Why: "You see your drives straight away, which is quicker for finding game folders.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.Appearance, "New File Explorer windows open on This PC.")],
            HonestyNote: null),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["This PC", "File Explorer", "Quick access", "Home", "LaunchTo"],
        WhatCanHappen = ["New File Explorer windows show your drives first."],
        Values = [RegistryTweak.DWord(ExplorerAdvanced, "LaunchTo", 1)]
    };

    /// <summary>
    /// Both the written value and the WhatItChanges text are built from this path, so a change here
    /// moves them together. The InprocServer32 subkey is appended where the value is declared.
    /// </summary>
    private const string ClassicMenuClsid = @"HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

    /// <summary>
    /// Creates the InprocServer32 subkey under ClassicMenuClsid and writes its unnamed value. Str
    /// follows DWord's path, name, data order. The first empty string is the value name, which the
    /// registry treats as the key's (Default) value. The second is the empty data that
    /// WhatItChanges describes. AppliesWhen returns Applicability.Yes only when s.Os.IsWin11 is
    /// true. Otherwise it returns No with a localised reason from Loc.T, so a Windows 10 user sees
    /// why the card is not offered. Restart is SignOut, matching the undo text.
    /// </summary>
    public static RegistryTweak ClassicContextMenu { get; } = new()
    {
        Id = TweakId.Parse("gen.classic-context-menu"),
        Source = new(Confidence.CommunityVerified,
            "Not set (the Windows 11 menu with \"Show more options\").",
            [Win11Debloat, "https://github.com/ChrisTitusTech/winutil"],
            "Windows 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Classic right-click menu",
        ShortDescription = "Right-clicking in File Explorer shows the full menu straight away, without \"Show more options\".",
        Details = new(
            WhatItChanges: $@"{ClassicMenuClsid}\InprocServer32 › (Default) = """" (an empty text value). The keys are created and, on undo, removed again.",
            Why: "Windows 11 hides many menu items behind \"Show more options\". The full menu saves a click.",
            HowToUndo: "Switch the tweak off and sign out: the keys we created are removed and the Windows 11 menu comes back.",
            SideEffects: [new(SideEffectKind.Appearance,
                "The right-click menu looks like Windows 10's. Takes effect after you sign out (or restart File Explorer).")],
            HonestyNote: "Microsoft doesn't document this, so a future Windows update could stop it working; undo still works."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["right-click", "context menu", "show more options", "classic menu", "Windows 11"],
        AppliesWhen = s => s.Os.IsWin11
            ? Applicability.Yes
            : Applicability.No(Core.Localization.Loc.T("Windows 10's right-click menu is already the full menu.")),
        WhatCanHappen = ["The right-click menu shows every item at once, like Windows 10."],
        // The value is blank on purpose: it marks the InprocServer32 key as
        // existing even when we have nothing to write into it.
        Values = [RegistryTweak.Str(ClassicMenuClsid + @"\InprocServer32", "", "")]
    };

    /// <summary>
    /// The mirror image of ClassicContextMenu's check. AppliesWhen returns No, with the Settings
    /// path as the localised reason, when s.Os.IsWin11 is true, and Yes otherwise. This matches the
    /// Source scope of Windows 10 only. Example: a Windows 11 PC gets the No message and a Windows
    /// 10 PC gets Yes. EnableAutoTray sits directly under the Explorer key, one level above
    /// ExplorerAdvanced, so the path is written out instead of using that constant. Restart is
    /// SignOut, and no shell refresh is requested.
    /// </summary>
    public static RegistryTweak ShowAllTrayIcons { get; } = new()
    {
        Id = TweakId.Parse("gen.show-all-tray-icons"),
        Source = new(Confidence.CommunityVerified, "Not set (Windows hides inactive icons).",
            ["https://github.com/farag2/Sophia-Script-for-Windows", "https://github.com/valleyofdoom/PC-Tuning"],
            "Windows 10"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Always show all tray icons",
        ShortDescription = "Every icon next to the clock stays visible, so you can see what's running in the background.",
        Details = new(
            WhatItChanges: @"""Always show all icons in the notification area"" on: HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer › EnableAutoTray = 0.",
            Why: "Apps that run in the background, like launchers and overlays, hide in the tray overflow. Seeing them helps you close what you don't need before playing.",
            HowToUndo: "Switch the tweak off and sign out: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.Appearance, "The tray area next to the clock gets wider.")],
            HonestyNote: "Windows 10 only: Windows 11 sets this per icon in Settings › Personalization › Taskbar."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["tray icons", "notification area", "system tray", "taskbar"],
        AppliesWhen = s => s.Os.IsWin11
            ? Applicability.No(Core.Localization.Loc.T("Windows 11 sets tray icons one by one in Settings › Personalization › Taskbar › Other system tray icons."))
            : Applicability.Yes,
        WhatCanHappen = ["All tray icons show next to the clock."],
        Values = [RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer", "EnableAutoTray", 0)]
    };

    /// <summary>
    /// Writes a DWord with data 0 under HideDesktopIcons\NewStartPanel, using a brace-wrapped
    /// identifier string as the value name. The WhatItChanges text ties this value to the Control
    /// Panel desktop icon. The identifier appears twice, once in that text and once as the value
    /// name, and no constant is shared, so the two must be kept identical by hand. RefreshShell is
    /// requested so the desktop can redraw with the icon. There is no AppliesWhen, and the Source
    /// scope covers Windows 10 and 11.
    /// </summary>
    public static RegistryTweak ControlPanelOnDesktop { get; } = new()
    {
        Id = TweakId.Parse("gen.control-panel-desktop-icon"),
        Source = new(Confidence.CommunityVerified, "Not set (no Control Panel icon).",
            ["https://github.com/Disassembler0/Win10-Initial-Setup-Script", "https://github.com/farag2/Sophia-Script-for-Windows"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Control Panel on the desktop",
        ShortDescription = "Puts a Control Panel icon on your desktop, for the classic settings Windows 11 hides.",
        Details = new(
            WhatItChanges: @"The ""Desktop icon settings"" value for Control Panel: HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel › {5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0} = 0.",
            Why: "Sound, mouse and power options are quicker to reach in the classic Control Panel.",
            HowToUndo: "Switch the tweak off: the icon goes away again.",
            SideEffects: [new(SideEffectKind.Appearance, "One more icon on the desktop.")],
            HonestyNote: null),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["Control Panel", "desktop icon", "shortcut"],
        PostActions = [PostAction.RefreshShell],
        WhatCanHappen = ["A Control Panel icon appears on your desktop."],
        Values = [RegistryTweak.DWord(
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
            "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}", 0)]
    };

    /// <summary>
    /// Writes PreventDeviceMetadataFromNetwork = 1 under HKLM. This is the only Source in the class
    /// whose default is stated as 0. Because the key is machine-wide, Flags omit PerUser and
    /// PersonalPreference and hold only ExcludeFromProfiles. It is also the only tweak here that
    /// sets CardDescription, a shorter wording than ShortDescription that drops "companion".
    /// Confidence is Documented, and both references are platform documentation pages. The
    /// side-effect text names a driver-update card by its title, so that quoted title must match
    /// the card's name.
    /// </summary>
    public static RegistryTweak DeviceMetadataOff { get; } = new()
    {
        Id = TweakId.Parse("gen.device-metadata-off"),
        Source = new(Confidence.Documented, "0 (Windows downloads device metadata and the apps it points to).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-deviceinstallation",
             "https://support.microsoft.com/en-us/windows/automatically-get-recommended-drivers-and-updates-for-your-hardware-0549a8d9-4842-8acb-75fa-a6faadb62507"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Device app downloads off",
        ShortDescription = "Stops Windows downloading device makers' info and companion apps when you plug in a mouse, headset or other device.",
        CardDescription = "Stops Windows downloading device makers' info and apps when you plug in a mouse, headset or other device.",
        Details = new(
            WhatItChanges: @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Device Metadata › PreventDeviceMetadataFromNetwork = 1 (the ""No"" answer in Device Installation Settings for manufacturers' apps and custom icons).",
            Why: "Plugging in a gaming mouse or headset can pull in the maker's app without asking.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.Other, "Devices and Printers shows plain icons and names. Drivers from Windows Update aren't affected (see \"Automatic driver updates off\").")],
            HonestyNote: "Some makers deliver their apps with the driver instead; this doesn't stop those."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["device metadata", "OEM apps", "companion apps", "peripherals", "bloat"],
        WhatCanHappen = ["New devices show plain icons; you install their apps yourself if you want them."],
        // Not applied by the profiles: standing preference.
        Values = [RegistryTweak.DWord(
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Device Metadata",
            "PreventDeviceMetadataFromNetwork", 1)]
    };

    /// <summary>
    /// Writes SilentInstalledAppsEnabled = 0 under ContentDeliveryManager. The Source records the
    /// default as 1 or absent, and writing 0 replaces either state with the same result. Flags keep
    /// PerUser, matching the HKCU path, but leave out PersonalPreference, unlike the Explorer
    /// appearance tweaks. SideEffects holds a single entry of kind None reading "None known."
    /// TipsOff writes under the same key but to different value names, so the two tweaks do not
    /// overwrite each other.
    /// </summary>
    public static RegistryTweak SuggestedAppInstallsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.suggested-app-installs-off"),
        Source = new(Confidence.CommunityVerified, "On (1, or not set).",
            ["https://github.com/farag2/Sophia-Script-for-Windows", Win11Debloat],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Suggested app installs off",
        ShortDescription = "Stops Windows installing suggested apps for you in the background. Nothing already installed is removed.",
        Details = new(
            WhatItChanges: @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager › SilentInstalledAppsEnabled = 0.",
            Why: "Windows can quietly install promoted apps and games for your account.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.None, "None known.")],
            HonestyNote: "Clearly effective on Windows 10; on Windows 11 promotions mostly arrive as Start pins instead."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["suggested apps", "silent install", "bloat", "promotions", "Candy Crush"],
        WhatCanHappen = ["Windows stops adding promoted apps by itself."],
        Values = [RegistryTweak.DWord(
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
            "SilentInstalledAppsEnabled", 0)]
    };

    /// <summary>
    /// Declares both OS variants in one card. Each ConditionalValue pairs a registry write with a
    /// predicate on the system snapshot. The predicates are s.Os.IsWin11 and its negation, so
    /// exactly one is true on any system. Windows 11 gets AllowNewsAndInterests = 0 under Dsh, and
    /// Windows 10 gets EnableFeeds = 0 under Windows Feeds. ManualWhen returns null when
    /// s.Security.UserChoiceProtection is false and otherwise picks a manual setting by OS.
    /// Example: Windows 10 with protection on yields NewsAndInterests, and Windows 11 yields
    /// WidgetsButton. Both paths are HKLM policy keys, so PerUser is absent.
    /// </summary>
    public static ConditionalRegistryTweak WidgetsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.widgets-off"),
        Source = new(Confidence.Documented, "Not set (widgets on).",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-newsandinterests",
             "https://github.com/valleyofdoom/PC-Tuning",
             "https://github.com/farag2/Sophia-Script-for-Windows"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Widgets off",
        ShortDescription = "Turns off the Widgets board and the news and weather button on the taskbar.",
        Details = new(
            WhatItChanges: @"Windows 11: Group Policy ""Allow widgets"" off: HKLM\SOFTWARE\Policies\Microsoft\Dsh › AllowNewsAndInterests = 0. Windows 10: Group Policy ""Enable news and interests on the taskbar"" off: HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Feeds › EnableFeeds = 0. Where Windows' UserChoice Protection Driver runs (most up-to-date PCs), Windows doesn't let apps set these, so the card opens Taskbar settings instead (Windows 10: the taskbar's own menu).",
            Why: "Widgets load news in the background and the taskbar button can open by accident when you move the mouse over it.",
            HowToUndo: "Switch the tweak off and sign out: the policy value is removed again.",
            SideEffects: [new(SideEffectKind.FeaturesStop, "No Widgets board, and no news or weather on the taskbar.")],
            HonestyNote: "Frees a little memory used by the widgets process."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["widgets", "news and interests", "weather", "taskbar", "feeds"],
        WhatCanHappen = ["The Widgets board and the taskbar weather button go away.",
                         "Windows may say some settings are managed by your organisation."],
        Values =
        [
            new ConditionalValue(RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Dsh",
                "AllowNewsAndInterests", 0), s => s.Os.IsWin11),
            new ConditionalValue(RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Feeds",
                "EnableFeeds", 0), s => !s.Os.IsWin11)
        ],
        ManualWhen = s => s.Security.UserChoiceProtection
            ? s.Os.IsWin11 ? ManualSetting.WidgetsButton : ManualSetting.NewsAndInterests
            : null
    };

    /// <summary>
    /// Writes two DWords under the same ContentDeliveryManager key, both 0: a numbered
    /// SubscribedContent value and SoftLandingEnabled. The WhatItChanges text names both, and the
    /// undo text speaks of both values. Adding or removing an entry in Values therefore means
    /// editing those strings too. The Source gives the default as 1 or absent, so writing 0 gives
    /// the same end state either way. Flags include PerUser but not PersonalPreference, and no
    /// PostActions or Restart are set.
    /// </summary>
    public static RegistryTweak TipsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.tips-off"),
        Source = new(Confidence.CommunityVerified, "On (1, or not set).",
            ["https://github.com/farag2/Sophia-Script-for-Windows", Win11Debloat],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Windows tips off",
        ShortDescription = "Windows stops showing tips and suggestions as notifications while you use it.",
        Details = new(
            WhatItChanges: @"Settings › System › Notifications › ""Get tips and suggestions when using Windows"" off: HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager › SubscribedContent-338389Enabled = 0 and SoftLandingEnabled = 0.",
            Why: "Tips can pop up at any time, including while you play.",
            HowToUndo: "Switch the tweak off: both values go back to what they were.",
            SideEffects: [new(SideEffectKind.None, "None known.")],
            HonestyNote: null),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser,
        Added = Added,
        Keywords = ["tips", "suggestions", "notifications", "soft landing"],
        WhatCanHappen = ["No more tip notifications from Windows."],
        Values =
        [
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                "SubscribedContent-338389Enabled", 0),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                "SoftLandingEnabled", 0)
        ]
    };

    /// <summary>
    /// Writes JPEGImportQuality = 100 under HKCU\Control Panel\Desktop, a different key from the
    /// Explorer ones above. No PostActions are set, and the side-effect text says the value only
    /// matters the next time a JPEG wallpaper is chosen. The Wallpaper tweak that follows describes
    /// writes under the same Desktop key to other value names, but it has no Values list. Its
    /// RefreshWallpaper step is a PostAction, and BlockedWhen hands the decision to offer it to
    /// WallpaperTweak.WhyNot.
    /// </summary>
    public static RegistryTweak FullQualityWallpaper { get; } = new()
    {
        Id = TweakId.Parse("gen.full-quality-wallpaper"),
        Source = new(Confidence.CommunityVerified, "Not set (Windows re-compresses JPEG wallpapers).",
            ["https://github.com/farag2/Sophia-Script-for-Windows"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Full-quality wallpaper",
        ShortDescription = "Windows keeps JPEG wallpapers at full quality instead of compressing them again.",
        Details = new(
            WhatItChanges: @"HKCU\Control Panel\Desktop › JPEGImportQuality = 100.",
            Why: "Windows re-saves JPEG wallpapers at lower quality, which can show blocky gradients on large screens.",
            HowToUndo: "Switch the tweak off: the value is removed again. Set your wallpaper again to see the difference.",
            SideEffects: [new(SideEffectKind.Appearance, "Takes effect the next time you set a JPEG wallpaper.")],
            HonestyNote: "Visual only."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["wallpaper", "JPEG", "quality", "compression", "background"],
        WhatCanHappen = ["JPEG wallpapers you set from now on look sharper."],
        Values = [RegistryTweak.DWord(@"HKCU\Control Panel\Desktop", "JPEGImportQuality", 100)]
    };

    /// <summary>
    /// Sets one of the four wallpapers Combo's Tweaks ships; undo puts the
    /// previous picture and its settings back.
    /// </summary>
    public static WallpaperTweak Wallpaper { get; } = new()
    {
        Id = TweakId.Parse("gen.wallpaper"),
        Source = new(Confidence.Documented, "Your own picture.",
            ["https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Combo's Tweaks wallpaper",
        ShortDescription = "Sets one of four wallpapers made for Combo's Tweaks. Undo puts your own picture back.",
        Details = new(
            WhatItChanges: @"HKCU\Control Panel\Desktop › Wallpaper = the picture you pick (in GarteVia's data folder, C:\ProgramData\GarteVia\wallpapers), WallpaperStyle = ""10"" (Fill) and TileWallpaper = ""0"", then shows it straight away.",
            Why: "Dark, calm backgrounds made for gaming PCs, in GarteVia's colours.",
            HowToUndo: "Switch the tweak off: your previous picture, its fit and tiling come back straight away.",
            SideEffects: [new(SideEffectKind.Appearance, "Your desktop picture changes.")],
            HonestyNote: "Only offered when your background is a picture (not a slideshow or Windows Spotlight), so Undo can put yours back exactly."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["wallpaper", "background", "desktop picture", "theme"],
        PostActions = [PostAction.RefreshWallpaper],
        BlockedWhen = WallpaperTweak.WhyNot,
        NoChangesReason = "Pick a wallpaper first.",
        WhatCanHappen = ["Your desktop picture changes to the one you pick.",
                         "Undo brings your own picture back."]
    };

    // When the taskbar and Xbox tweaks were added.
    private static readonly DateOnly AddedNovember = new(2026, 11, 24);

    /// <summary>
    /// AddedNovember is a second static field declared just above. Because static initialisers run
    /// in textual order, it must stay above this property and the one after it, or both would read
    /// default(DateOnly). AppliesWhen needs Windows 11 and a build of at least 22631, the cut-off
    /// its message calls 23H2. Examples: Windows 11 build 22631 gets Yes and build 22621 gets No.
    /// Any Windows 10 build gets No before the build is compared, since &amp;&amp; stops at the
    /// first false. The value lives in a TaskbarDeveloperSettings subkey, so its path is written
    /// out in full.
    /// </summary>
    public static RegistryTweak TaskbarEndTask { get; } = new()
    {
        Id = TweakId.Parse("gen.taskbar-end-task"),
        Source = new(Confidence.CommunityVerified, "Off (no End task in the menu).",
            ["https://learn.microsoft.com/en-us/windows/advanced-settings/",
             "https://github.com/farag2/Sophia-Script-for-Windows",
             "https://github.com/ChrisTitusTech/winutil"],
            "Windows 11 version 23H2 and later"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "End task on the taskbar",
        ShortDescription = "Right-clicking an app on the taskbar offers End task, so a frozen game closes without Task Manager.",
        Details = new(
            WhatItChanges: @"Settings › System › Advanced (For developers in older versions) › End task: HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings › TaskbarEndTask = 1 (the key is created if it isn't there).",
            Why: "A frozen fullscreen game can be hard to close. End task closes it from the taskbar in two clicks.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.Appearance, "The taskbar's right-click menu gets an End task item.")],
            HonestyNote: "End task closes the app straight away, like Task Manager: anything unsaved in it is lost."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = AddedNovember,
        Keywords = ["End task", "taskbar", "frozen", "not responding", "Task Manager", "close"],
        AppliesWhen = s => s.Os.IsWin11 && s.Os.Build >= 22631
            ? Applicability.Yes
            : Applicability.No(Core.Localization.Loc.T("Needs Windows 11 version 23H2 or later.")),
        WhatCanHappen = ["Right-clicking an app on the taskbar shows End task.",
                         "End task closes the app straight away: anything unsaved in it is lost."],
        Values = [RegistryTweak.DWord(
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings",
            "TaskbarEndTask", 1)]
    };

    /// <summary>
    /// Writes UseNexusForGameBarEnabled = 0 under HKCU\Software\Microsoft\GameBar. The Source says
    /// the untouched value differs between PCs, so undo must restore the earlier value rather than
    /// a fixed default. No OS check or restart is declared. This is the last tweak before All,
    /// which is a hand-written list, so a new tweak needs its own entry there. All must also stay
    /// below every property it names, because an initialiser that runs earlier would read
    /// properties not yet set.
    /// </summary>
    public static RegistryTweak ControllerGameBarButtonOff { get; } = new()
    {
        Id = TweakId.Parse("gen.controller-game-bar-button-off"),
        Source = new(Confidence.CommunityVerified, "On or off, depending on the PC.",
            ["https://www.elevenforum.com/t/enable-or-disable-open-game-bar-using-xbox-button-on-controller-in-windows-11.4290/",
             "https://www.tenforums.com/tutorials/138967-enable-disable-open-xbox-game-bar-using-controller-windows-10-a.html"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Xbox button: no Game Bar",
        ShortDescription = "Pressing the Xbox button on a controller no longer opens Game Bar over your game.",
        Details = new(
            WhatItChanges: @"Settings › Gaming › Xbox Game Bar › ""Open Xbox Game Bar using this button on a controller"" off: HKCU\Software\Microsoft\GameBar › UseNexusForGameBarEnabled = 0.",
            Why: "Pressing the Xbox button by mistake, or in a launcher that uses it too, opens Game Bar over your game.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: [new(SideEffectKind.FeaturesStop, "The Xbox button no longer opens Game Bar: use Win+G instead.")],
            HonestyNote: "Game Bar itself keeps working: Win+G still opens it."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = AddedNovember,
        Keywords = ["Xbox button", "controller", "gamepad", "Game Bar", "Guide button", "Nexus"],
        WhatCanHappen = ["The Xbox button on a controller no longer opens Game Bar.", "Win+G still opens Game Bar."],
        Values = [RegistryTweak.DWord(@"HKCU\Software\Microsoft\GameBar", "UseNexusForGameBarEnabled", 0)]
    };

    /// <summary>Everything in this file, in catalogue order.</summary>
    public static IReadOnlyList<ITweak> All { get; } =
    [
        ShowFileExtensions, ShowHiddenFiles, ExplorerOpensThisPc, ClassicContextMenu,
        ShowAllTrayIcons, ControlPanelOnDesktop, WidgetsOff, TipsOff, SuggestedAppInstallsOff,
        DeviceMetadataOff, FullQualityWallpaper, Wallpaper, TaskbarEndTask,
        ControllerGameBarButtonOff
    ];
}
