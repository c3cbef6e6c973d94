/*
 * Defines seven ready-made tweaks as static get-only properties, each built once by an object
 * initializer, and gathers them in All. Six of them list registry values built with
 * RegistryTweak.DWord or RegistryTweak.Str. The seventh, a device tweak, has no Values list and
 * finds its devices only when it is described. The shared pieces sit at the top: C# runs static
 * initializers in textual order, so anything a property initializer reads must be declared above
 * it. Each tweak carries its own user text, flags and restart or post-action hints. Where
 * AppliesWhen is set, it returns Applicability.No with a localized reason on systems that lack the
 * setting.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The small Extreme Mitigations Manager features that don't fit an existing file:
/// NVIDIA App pop-ups off, NVIDIA virtual audio device off, Alt+Tab for windows only,
/// snap-layouts pop-up off, mouse pointer speed back to 6/11 (1:1), compatibility data
/// collection off, and dropping source-routed ("loose") packets.
/// </summary>
public static class ExmParityTweaks
{
    /// <summary>
    /// This stamp is copied into the Added property of each of the seven tweaks. It is static
    /// readonly rather than const, so it is assigned by the static initializer at run time. Because
    /// it is declared above the properties, it is set before their initializers read it. If it were
    /// moved below them, each tweak would get default(DateOnly) instead.
    /// </summary>
    public static readonly DateOnly Added = new(2026, 12, 1);
    /// <summary>
    /// This per-user Explorer key is shared by AltTabWindowsOnly (one value) and
    /// SnapLayoutsPopupOff (two values). Its HKCU location matches the TweakFlags.PerUser flag that
    /// both tweaks carry. As a const it is inlined at compile time, so unlike Added its position in
    /// the class does not matter.
    /// </summary>
    const string ExplorerAdvanced = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// This source reference is listed by both AltTabWindowsOnly and SnapLayoutsPopupOff. Keeping
    /// it in one const keeps the two TweakSource lists identical. Like the other const, its place
    /// relative to the properties does not affect initialization.
    /// </summary>
    const string Win11Debloat = "https://source.example/win11-debloat";

    /// <summary>
    /// The NVIDIA App can pop up Windows notifications, including over full-screen games
    /// (e.g. for new-driver alerts).
    /// </summary>
    public static ExistingKeyRegistryTweak NvidiaAppPopupsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.nvidia-app-popups-off"),
        Source = new TweakSource(Confidence.CommunityVerified, "On (the NVIDIA App shows Windows notifications).",
            ["https://learn.microsoft.com/en-us/windows/win32/shell/enable-desktop-toast-notifications"],
            "Windows 10 and 11 with the NVIDIA App"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareGpu,
        Name = "NVIDIA App pop-ups off",
        ShortDescription = "Stops the NVIDIA App showing Windows pop-up notifications, including driver-update ones. The App still lists updates inside it.",
        CardDescription = "Stops the NVIDIA App's Windows pop-ups, including driver-update ones. The App still lists updates inside it.",
        Details = new TweakDetails(
            WhatItChanges: "Settings › System › Notifications › NVIDIA App → Off: " +
                  "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Notifications\\Settings\\com.nvidia.nvapp › Enabled = 0.",
            Why: "The NVIDIA App pops up a Windows notification for every new driver and for its own messages, " +
                     "which can appear over a full-screen game.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.Notifications, "You stop seeing every NVIDIA App notification, not only driver updates. New drivers still " +
                                                            "show inside the NVIDIA App."),
            ]),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["NVIDIA", "NVIDIA App", "notifications", "pop-ups", "driver update"],
        NoChangesReason = "The NVIDIA App isn't set up on this account (no notification settings for it were found).",
        WhatCanHappen = ["You stop seeing the NVIDIA App's Windows pop-ups."],
        Values = [RegistryTweak.DWord(
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\com.nvidia.nvapp", "Enabled", 0)],
    };

    /// <summary>
    /// The NVIDIA driver installs an extra "NVIDIA Virtual Audio" sound device, used only
    /// for streaming sound to a SHIELD. This disables that device and leaves NVIDIA
    /// Broadcast's audio device and your real sound output alone.
    /// </summary>
    public static NvidiaVirtualAudioTweak NvidiaVirtualAudioOff { get; } = new()
    {
        Id = TweakId.Parse("gen.nvidia-virtual-audio-off"),
        Source = new TweakSource(Confidence.CommunityVerified, "On (installed with the NVIDIA App or GeForce Experience).",
            ["https://learn.microsoft.com/en-us/powershell/module/pnpdevice/disable-pnpdevice"],
            "Windows 10 and 11 with the NVIDIA App"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareGpu,
        Name = "NVIDIA virtual audio off",
        ShortDescription = "Turns off the extra \"NVIDIA Virtual Audio\" sound device, used only for streaming to an NVIDIA SHIELD. Your real sound stays.",
        CardDescription = "Turns off the \"NVIDIA Virtual Audio\" device (only used for NVIDIA SHIELD streaming). Your real sound stays.",
        Details = new TweakDetails(
            WhatItChanges: "Device Manager › Sound, video and game controllers › NVIDIA Virtual Audio Device (Wave Extensible) → Disabled " +
                  "(service nvvad_WaveExtensible). NVIDIA Broadcast's audio device and your real sound devices aren't touched.",
            Why: "The NVIDIA App installs a virtual sound device for streaming to a SHIELD. If you don't stream, it only clutters the sound menu.",
            HowToUndo: "Switch the tweak off: the device is turned back on.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.FeaturesStop, "Streaming this PC's sound to an NVIDIA SHIELD (GameStream) stops working."),
                new SideEffect(SideEffectKind.Other, "A clean NVIDIA driver install can turn it back on."),
            ]),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["NVIDIA", "virtual audio", "SHIELD", "GameStream", "sound device"],
        NoChangesReason = "No NVIDIA Virtual Audio device was found (the NVIDIA App may have been installed without it).",
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        WhatCanHappen =
        [
            "The extra NVIDIA Virtual Audio device turns off.",
            "Streaming sound to an NVIDIA SHIELD stops working.",
        ],
    };

    /// <summary>
    /// Sets MultiTaskingAltTabFilter to 3 under ExplorerAdvanced, the value its Details text pairs
    /// with the "Don't show tabs" choice. AppliesWhen is a static lambda that reads only
    /// s.Os.IsWin11. On Windows 10 it returns Applicability.No with a Loc.T reason; on Windows 11
    /// it returns Yes. PostAction.RefreshShell is requested after the write. Restart = SignOut
    /// marks that a sign-out may still be needed, which matches the side-effect text telling the
    /// user to sign out if the change hasn't shown.
    /// </summary>
    public static RegistryTweak AltTabWindowsOnly { get; } = new()
    {
        Id = TweakId.Parse("gen.alt-tab-windows-only"),
        Source = new TweakSource(Confidence.CommunityVerified,
            "Windows also shows recent Edge tabs in Alt+Tab.", [Win11Debloat, "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-multitasking"], "Windows 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Alt+Tab shows windows only",
        ShortDescription = "Alt+Tab shows only your open windows, not recent Microsoft Edge tabs.",
        Details = new TweakDetails(
            WhatItChanges: "Settings › System › Multitasking › \"Show tabs from apps when snapping or pressing Alt+Tab\" → Don't show tabs: " +
                  "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced › MultiTaskingAltTabFilter = 3.",
            Why: "By default Alt+Tab also lists your recent Edge browser tabs, which clutters it if you keep many tabs open.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.Appearance,
                    "Edge tabs no longer appear in Alt+Tab or Snap Assist. Sign out and back in if it hasn't taken effect."),
            ]),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["Alt+Tab", "Edge tabs", "multitasking", "MultiTaskingAltTabFilter"],
        AppliesWhen = static s => s.Os.IsWin11 ? Applicability.Yes : Applicability.No(Loc.T("This setting is only on Windows 11.")),
        WhatCanHappen = ["Alt+Tab shows only your windows, not Edge tabs."],
        PostActions = [PostAction.RefreshShell],
        Values = [RegistryTweak.DWord(ExplorerAdvanced, "MultiTaskingAltTabFilter", 3)],
    };

    /// <summary>
    /// Writes two DWORDs in the same ExplorerAdvanced key, EnableSnapAssistFlyout and
    /// EnableSnapBar, both set to 0. HowToUndo promises that both return to their previous values.
    /// It is gated on s.Os.IsWin11 like AltTabWindowsOnly, with its own localized reason. Unlike
    /// that tweak, it sets no PostActions and no Restart, so nothing beyond the writes is
    /// requested.
    /// </summary>
    public static RegistryTweak SnapLayoutsPopupOff { get; } = new()
    {
        Id = TweakId.Parse("gen.snap-layouts-popup-off"),
        Source = new TweakSource(Confidence.CommunityVerified,
            "On: a snap-layouts pop-up appears over the maximize button and at the top of the screen.", [Win11Debloat], "Windows 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralQualityOfLife,
        Name = "Snap layouts pop-up off",
        ShortDescription = "Stops the snap-layouts pop-up appearing when you hover the maximize button or drag a window to the top. Win+Z still works.",
        CardDescription = "Stops the snap-layouts pop-up on the maximize button and the top of the screen. Win+Z still works.",
        Details = new TweakDetails(
            WhatItChanges: "Settings › System › Multitasking › Snap windows: " +
                  "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced › EnableSnapAssistFlyout = 0 and EnableSnapBar = 0. " +
                  "Window snapping itself stays on.",
            Why: "The hover pop-up can appear over the top edge of a borderless game when your mouse rests on the maximize button, " +
                     "and the top-of-screen bar shows while dragging windows.",
            HowToUndo: "Switch the tweak off: both values go back to what they were.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.Appearance,
                    "No snap-layouts pop-up. You can still snap windows by dragging, and Win+Z opens the layouts."),
            ]),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["snap layouts", "snap assist", "maximize button", "EnableSnapAssistFlyout", "EnableSnapBar"],
        AppliesWhen = static s => s.Os.IsWin11 ? Applicability.Yes : Applicability.No(Loc.T("Snap layouts are a Windows 11 feature.")),
        WhatCanHappen = ["The snap-layouts pop-up stops appearing."],
        Values =
        [
            RegistryTweak.DWord(ExplorerAdvanced, "EnableSnapAssistFlyout", 0),
            RegistryTweak.DWord(ExplorerAdvanced, "EnableSnapBar", 0),
        ],
    };

    /// <summary>
    /// Stores MouseSensitivity as the string "10" through RegistryTweak.Str rather than as a DWORD,
    /// because Windows keeps that value as REG_SZ under Control Panel\Mouse. The Source text places
    /// 10 at the middle notch of a 20-step range, and the Name's 6/11 labels that same middle
    /// notch. PostAction.RefreshMouseSpeed is requested so the new speed takes effect right away,
    /// which the Details text calls applied live. It sets Impact.Situational, no Benefit and no
    /// AppliesWhen.
    /// </summary>
    public static RegistryTweak PointerSpeedDefault { get; } = new()
    {
        Id = TweakId.Parse("input.pointer-speed-default"),
        Source = new TweakSource(Confidence.Documented, "The pointer-speed slider is at its middle notch (10 of 20).",
            ["https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow",
             "https://learn.microsoft.com/en-us/windows/win32/dxtecharts/taking-advantage-of-high-dpi-mouse-movement"], "Windows 10 and 11"),
        Category = TweakCategory.InputDelay,
        Tab = TweakTab.HardwarePeripherals,
        Name = "Pointer speed 6/11 (1:1)",
        ShortDescription = "Sets the mouse pointer speed to Windows' default middle notch. With acceleration off, the cursor then moves 1:1 with your mouse.",
        CardDescription = "Sets the pointer speed to Windows' middle notch. With acceleration off, the cursor moves 1:1 with your mouse.",
        Details = new TweakDetails(
            WhatItChanges: "Settings › Bluetooth & devices › Mouse › Mouse pointer speed → the middle notch: " +
                  "HKCU\\Control Panel\\Mouse › MouseSensitivity = 10, applied live.",
            Why: "At the middle notch Windows passes your mouse movement through unchanged. Any other notch multiplies or divides it, " +
                     "which (with acceleration off) stops it being a true 1:1.",
            HowToUndo: "Switch the tweak off: the speed goes back to what it was.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.CursorFeel, "The cursor speed changes if you had moved the slider. " +
                                                          "Games that use raw input aren't affected either way."),
            ],
            HonestyNote: "Only changes something if your pointer-speed slider wasn't already in the middle."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["mouse", "pointer speed", "1:1", "MouseSensitivity", "sensitivity"],
        PostActions = [PostAction.RefreshMouseSpeed],
        WhatCanHappen = ["Your pointer speed moves to the middle notch."],
        Values = [RegistryTweak.Str(@"HKCU\Control Panel\Mouse", "MouseSensitivity", "10")],
    };

    /// <summary>
    /// Writes three DWORD policies, each set to 1, under the HKLM AppCompat policies key. Each
    /// value is wrapped in a ConditionalValue whose second argument is null. AppliesWhen compares
    /// s.Os.Build with 26100: build 22631 gives Applicability.No with the localized reason, while
    /// 26100 or any higher build gives Yes. Being machine-wide, it carries only ExcludeFromProfiles
    /// and no PerUser flag. The value names in the Details text mirror the three listed here, so a
    /// change to one list should be made to the other.
    /// </summary>
    public static ConditionalRegistryTweak CompatibilityDataCollectionOff { get; } = new()
    {
        Id = TweakId.Parse("gen.compatibility-data-off"),
        Source = new TweakSource(Confidence.Documented, "On: Windows samples app registry, file and install activity for compatibility diagnostics.",
            ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-appdeviceinventory"], "Windows 11 24H2 (26100) and later"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPrivacy,
        Name = "Compatibility data off",
        ShortDescription = "Stops Windows sampling which apps you run and install for compatibility data (Windows 11 24H2 and later).",
        Details = new TweakDetails(
            WhatItChanges: "Policies under HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\AppCompat: DisableApplicationFootprint = 1, " +
                  "DisableInstallTracing = 1, DisableAPISamping = 1.",
            Why: "Windows watches a sample of the registry, files and installs your apps touch, to help Microsoft diagnose compatibility problems. " +
                     "Turning it off sends less about what you run.",
            HowToUndo: "Switch the tweak off: the policy values go back to what they were.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.Other, "Windows' own compatibility checks have less to work with. Settings may say some settings are managed by your organisation."),
                new SideEffect(SideEffectKind.Other, "Takes effect the next time Windows would collect this data."),
            ],
            HonestyNote: "Only on Windows 11 24H2 and later; older Windows ignores these policies."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.LessTracking,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["compatibility", "telemetry", "AppCompat", "inventory", "footprint"],
        AppliesWhen = static s => s.Os.Build >= 26100
            ? Applicability.Yes
            : Applicability.No(Loc.T("Only on Windows 11 24H2 (build 26100) and later.")),
        WhatCanHappen =
        [
            "Windows samples less about which apps you run and install.",
            "Settings may say some settings are managed by your organisation.",
        ],
        Values =
        [
            new ConditionalValue(RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableApplicationFootprint", 1), null),
            new ConditionalValue(RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInstallTracing", 1), null),
            new ConditionalValue(RegistryTweak.DWord(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableAPISamping", 1), null),
        ],
    };

    /// <summary>
    /// Sets DisableIPSourceRouting to 2 under both Tcpip and Tcpip6 parameters, one value for the
    /// IPv4 stack and one for IPv6. The Details text labels 2 as the highest protection level. It
    /// sets no AppliesWhen, so this definition makes no OS or build check. Restart =
    /// RestartKind.Restart matches the side effect saying it only takes effect after a restart, and
    /// its Benefit is Security.
    /// </summary>
    public static RegistryTweak SourceRoutingOff { get; } = new()
    {
        Id = TweakId.Parse("net.source-routing-off"),
        Source = new TweakSource(Confidence.Documented, "Source-routed packets are not forwarded (Windows' default is already safe; this makes it explicit).",
            ["https://learn.microsoft.com/en-us/azure/governance/policy/samples/guest-configuration-baseline-windows",
             "https://research.example/gaming-pc-setup/registrykeys_tcpip.txt"], "Windows 10 and 11"),
        Category = TweakCategory.Internet,
        Tab = TweakTab.NetworkTweaks,
        Name = "Drop source-routed packets",
        ShortDescription = "Windows ignores packets that try to pick their own route to your PC. A Microsoft security baseline.",
        Details = new TweakDetails(
            WhatItChanges: "HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters › DisableIPSourceRouting = 2 and the same under " +
                  "Tcpip6\\Parameters (\"Highest protection, source routing is completely disabled\", Microsoft's security baseline). IPv4 and IPv6.",
            Why: "Source routing lets a sender choose the path its packets take, which can be used to get around network protections. " +
                     "Nothing on a home network needs it.",
            HowToUndo: "Switch the tweak off and restart: both values are removed again (or put back).",
            SideEffects:
            [
                new SideEffect(SideEffectKind.Restart, "Takes effect after a restart."),
            ],
            HonestyNote: "Security hardening only. Won't lower your ping to game servers."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.Security,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["source routing", "DisableIPSourceRouting", "security baseline", "network"],
        WhatCanHappen =
        [
            "Nothing you'd notice on a home network.",
            "Needs a restart.",
        ],
        Values =
        [
            RegistryTweak.DWord(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DisableIPSourceRouting", 2),
            RegistryTweak.DWord(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisableIPSourceRouting", 2),
        ],
    };

    /// <summary>
    /// Lists all seven tweaks as ITweak, so the different tweak types can sit in one list, in
    /// declaration order. It must stay below the properties: static initializers run top to bottom,
    /// so if placed above them it would capture seven nulls. A new tweak declared in this class has
    /// to be added here as well to be part of All.
    /// </summary>
    public static IReadOnlyList<ITweak> All { get; } =
    [
        NvidiaAppPopupsOff,
        NvidiaVirtualAudioOff,
        AltTabWindowsOnly,
        SnapLayoutsPopupOff,
        PointerSpeedDefault,
        CompatibilityDataCollectionOff,
        SourceRoutingOff,
    ];
}
