using GarteVia.Core.Changes;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The Windows settings that games feel most directly: the power plan, Game Mode, Game DVR,
/// GPU scheduling, the Games scheduling class and how the processor is scheduled and parked.
/// The catalog lists each one on its own, first in the apply order.
/// </summary>
public static class FpsTweaks
{
    /// <summary>
    /// Every tweak in this class reads this one value for its Added property. Static initializers
    /// run in textual order, so it must stay above them.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>Side effect for tweaks that need a restart.</summary>
    private static SideEffect RestartEffect =>
        new(SideEffectKind.Restart, "Takes effect after a restart.");

    /// <summary>Windows' hidden Ultimate Performance scheme, which the tweak copies.</summary>
    public static readonly Guid UltimateTemplate = new("e9a42b02-d5df-448d-aa00-03f14749eb61");

    /// <summary>
    /// A copy of the hidden Ultimate Performance plan, made active. One power plan is active at a
    /// time, so it shares its group with GarteVia's Desktop and Laptop plans.
    /// </summary>
    public static FixedChangeTweak UltimatePerformance { get; } = new()
    {
        Id = TweakId.Parse("fps.ultimate-performance"),
        Source = new TweakSource(Confidence.Documented, "Balanced (Ultimate Performance is hidden).",
            [Src.PowerCfg, "https://learn.microsoft.com/en-us/windows/win32/power/power-policy-settings"],
            "Windows 10 (1803+) and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralPowerPlan,
        Name = "Ultimate Performance plan",
        ShortDescription = "Turns on Windows' own Ultimate Performance power plan: the processor stays at full speed and nothing waits to wake up.",
        Details = new TweakDetails(
            "A copy of Windows' hidden Ultimate Performance scheme (powercfg -duplicatescheme e9a42b02-d5df-448d-aa00-03f14749eb61), " +
            $"named \"Ultimate Performance ({ProductInfo.Name})\", becomes the active power plan. Your own plans aren't changed.",
            "Balanced lowers the processor's speed and parks cores when it's idle, and it takes a moment to speed up again. " +
            "Ultimate Performance never does, so frame times stay steadier when a game's load jumps.",
            "Switch the tweak off: the plan you had before is active again and the copy is deleted.",
            [new SideEffect(SideEffectKind.MorePower, "The processor uses more power and runs warmer, also when the PC is idle."),
             new SideEffect(SideEffectKind.Battery, "On a laptop the battery runs down much faster.")],
            "Most games gain little on a fast desktop. Don't use it on a laptop: use the Laptop plan instead."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        LaptopRisk = Risk.Moderate,
        Warnings = TweakWarnings.LaptopBattery,
        Phase = TweakPhase.PowerPlan,
        ExclusiveGroup = "power plan",
        Added = Added,
        Keywords = ["power plan", "ultimate performance", "high performance", "powercfg", "CPU speed"],
        WhatCanHappen =
        [
            "The PC uses more power and runs a little warmer, also when it's idle.",
            "On a laptop the battery runs down much faster.",
        ],
        Changes =
        [
            new PowerActiveSchemeChange(UltimateTemplate, $"Ultimate Performance ({ProductInfo.Name})",
                PowerActiveSchemeChange.UltimateTag),
        ],
    };

    /// <summary>
    /// The USB selective suspend setting of the active plan. On a laptop PowerPlanTweak leaves the
    /// on-battery value alone.
    /// </summary>
    public static PowerPlanTweak UsbSelectiveSuspendOff { get; } = new()
    {
        Id = TweakId.Parse("fps.usb-selective-suspend-off"),
        Source = new TweakSource(Confidence.Documented, "Enabled.",
            [Src.PowerCfg, Src.DeviceIdleUserControl], "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralPower,
        Name = "USB selective suspend off",
        ShortDescription = "Stops Windows putting idle USB devices to sleep, so mice, headsets and controllers don't drop out or wake slowly.",
        Details = new TweakDetails(
            "Active power plan › USB settings › USB selective suspend setting → Disabled (plugged in; on desktops also on battery).",
            "A USB device that Windows suspends while it's idle can take a moment to wake, or drop out and reconnect.",
            "Switch the tweak off: the setting goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "USB devices stay powered while idle.")],
            "Only helps if a USB device drops out or wakes slowly; most devices are fine either way."),
        Impact = Impact.Situational,
        Benefit = TweakBenefit.FixesDeviceDropOuts,
        Risk = Risk.Safe,
        Phase = TweakPhase.PowerSettings,
        Added = Added,
        Keywords = ["USB", "selective suspend", "power plan", "drop-outs", "controller", "headset"],
        WhatCanHappen = ["USB devices use a little more power while idle."],
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubUsb, PowerPlanTweaks.UsbSelectiveSuspend, 0, "USBSELECTIVESUSPEND")],
    };

    /// <summary>PCI Express Link State Power Management of the active plan.</summary>
    public static PowerPlanTweak PcieAspmOff { get; } = new()
    {
        Id = TweakId.Parse("fps.pcie-aspm-off"),
        Source = new TweakSource(Confidence.Documented, "Moderate power savings (Balanced).",
            [Src.PowerCfg, "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/pci-express-settings-link-state-power-management"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralPower,
        Name = "PCI Express power saving off",
        ShortDescription = "Keeps the links to your graphics card and NVMe drives at full power, so they never wait to wake up.",
        Details = new TweakDetails(
            "Active power plan › PCI Express › Link State Power Management → Off (plugged in; on desktops also on battery).",
            "With power saving on, an idle PCI Express link drops to a low-power state and needs a few microseconds to come back.",
            "Switch the tweak off: the setting goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "A little more power use while the PC is idle.")],
            "The wake-up delay is tiny; most people won't notice a difference in games."),
        Impact = Impact.Small,
        Risk = Risk.Safe,
        LaptopRisk = Risk.Moderate,
        Warnings = TweakWarnings.LaptopBattery,
        Phase = TweakPhase.PowerSettings,
        Added = Added,
        Keywords = ["PCI Express", "PCIe", "ASPM", "link state", "power plan", "power saving"],
        WhatCanHappen = ["The PC uses a little more power while idle."],
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubPciExpress, PowerPlanTweaks.Aspm, 0, "ASPM")],
    };

    /// <summary>The "Optimisations for games" switch in Settings › Gaming › Game Mode.</summary>
    public static RegistryTweak GameModeOn { get; } = new()
    {
        Id = TweakId.Parse("fps.game-mode-on"),
        Source = new TweakSource(Confidence.Documented, "On (AutoGameModeEnabled 1, or not set).",
            [Src.GameMode], "Windows 10 (1703+) and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralCore,
        Name = "Game Mode on",
        ShortDescription = "Windows gives the game you're playing priority and holds back Windows Update and background work while you play.",
        Details = new TweakDetails(
            "Settings › Gaming › Game Mode on: HKCU\\Software\\Microsoft\\GameBar › AutoGameModeEnabled = 1.",
            "Game Mode stops Windows Update installing drivers or asking to restart while you play, and gives the game more of the processor.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.None, "None known: it's Windows' own default.")],
            "It's on by default in Windows; this only turns it back on if something turned it off."),
        Impact = Impact.Small,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser,
        Added = Added,
        Keywords = ["game mode", "gaming", "priority", "game bar"],
        WhatCanHappen = ["Windows waits with updates and restarts while a game runs."],
        Values = [RegistryTweak.DWord(@"HKCU\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1)],
    };

    /// <summary>
    /// Game Bar's background recording. Overlays.BackgroundRecording reads the same two values, so
    /// with both at 0 the Smart Detection tip goes away.
    /// </summary>
    public static RegistryTweak GameDvrOff { get; } = new()
    {
        Id = TweakId.Parse("fps.game-dvr-off"),
        Source = new TweakSource(Confidence.Documented, "On (recording allowed; Record what happened off unless you turned it on).",
            ["https://support.xbox.com/en-US/help/games-apps/game-setup-and-play/record-game-clips-windows-10",
             "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-applicationmanagement"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralCore,
        Name = "Game DVR off",
        ShortDescription = "Stops Xbox Game Bar recording your games in the background.",
        Details = new TweakDetails(
            "Settings › Gaming › Captures off: HKCU\\System\\GameConfigStore › GameDVR_Enabled = 0 and " +
            "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR › AppCaptureEnabled = 0.",
            "With Record what happened on, Game Bar keeps recording the last minutes of your game, which costs some FPS.",
            "Switch the tweak off: both values go back to what they were.",
            [new SideEffect(SideEffectKind.CaptureDisabled, "Game Bar can't record clips or screenshots of your games (Win+Alt+R, Win+Alt+G).")],
            "It only matters if background recording was on. Other recorders (NVIDIA, Medal, OBS) aren't affected."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["game dvr", "game bar", "recording", "captures", "clips", "xbox"],
        WhatCanHappen = ["Game Bar can't record clips or take screenshots of your games."],
        Values =
        [
            RegistryTweak.DWord(@"HKCU\System\GameConfigStore", "GameDVR_Enabled", 0),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0),
        ],
    };

    /// <summary>
    /// Hardware-accelerated GPU scheduling. Only offered where the graphics driver supports it.
    /// </summary>
    public static RegistryTweak HagsOn { get; } = new()
    {
        Id = TweakId.Parse("fps.hags-on"),
        Source = new TweakSource(Confidence.Documented, "Depends on the driver (on by default with recent drivers on Windows 11).",
            ["https://devblogs.microsoft.com/directx/hardware-accelerated-gpu-scheduling/"],
            "Windows 10 (2004+) and 11 with a supporting driver"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.HardwareGpu,
        Name = "Hardware-accelerated GPU scheduling on",
        ShortDescription = "Lets the graphics card schedule its own work. Needed for DLSS Frame Generation; can lower latency a little.",
        Details = new TweakDetails(
            "Settings › System › Display › Graphics › Hardware-accelerated GPU scheduling on: " +
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers › HwSchMode = 2.",
            "The graphics card manages its own memory and queue instead of Windows doing it, which DLSS Frame Generation requires.",
            "Switch the tweak off and restart: the value goes back to what it was.",
            [RestartEffect],
            "Results differ between games and drivers: some run a little smoother, others the same."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Added = Added,
        Keywords = ["HAGS", "GPU scheduling", "hardware-accelerated", "frame generation", "DLSS"],
        WhatCanHappen = ["Needs a restart.", "A few older games or capture tools behave differently."],
        AppliesWhen = s => s.Hags is { Supported: true }
            ? Applicability.Yes
            : Applicability.No(Loc.T("Your graphics card or its driver doesn't support hardware-accelerated GPU scheduling.")),
        Values = [RegistryTweak.DWord(@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)],
    };

    /// <summary>The Multimedia Class Scheduler's Games task.</summary>
    private const string GamesTask = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";

    /// <summary>
    /// The Games task of the Multimedia Class Scheduler Service, which games that register with it
    /// run under.
    /// </summary>
    public static RegistryTweak GamesSchedulingPriority { get; } = new()
    {
        Id = TweakId.Parse("fps.games-scheduling-priority"),
        Source = new TweakSource(Confidence.CommunityVerified, "GPU Priority 8, Priority 2, Scheduling Category Medium, SFIO Priority Normal.",
            ["https://learn.microsoft.com/en-us/windows/win32/procthread/multimedia-class-scheduler-service", Src.DjdallmannWinKernel],
            "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralCore,
        Name = "Games scheduling priority",
        ShortDescription = "Gives programs that run as games a higher processor and disk priority.",
        Details = new TweakDetails(
            "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\Tasks\\Games › " +
            "GPU Priority = 8, Priority = 6, Scheduling Category = High, SFIO Priority = High.",
            "Games that register with the Multimedia Class Scheduler get their threads and disk reads ahead of background work.",
            "Switch the tweak off: the four values go back to what they were.",
            [new SideEffect(SideEffectKind.Other, "Background programs get less of the processor while such a game runs.")],
            "Only games that register with the scheduler (many don't) are affected."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Added = Added,
        Keywords = ["MMCSS", "multimedia class scheduler", "games", "priority", "scheduling category"],
        WhatCanHappen = ["Background programs may run a little slower while you play."],
        Values =
        [
            RegistryTweak.DWord(GamesTask, "GPU Priority", 8),
            RegistryTweak.DWord(GamesTask, "Priority", 6),
            RegistryTweak.Str(GamesTask, "Scheduling Category", "High"),
            RegistryTweak.Str(GamesTask, "SFIO Priority", "High"),
        ],
    };

    /// <summary>The Transparency effects switch; the colour-set broadcast applies it at once.</summary>
    public static RegistryTweak TransparencyOff { get; } = new()
    {
        Id = TweakId.Parse("fps.transparency-off"),
        Source = new TweakSource(Confidence.Documented, "On.", [Src.UiSettingsTransparency], "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralCore,
        Name = "Transparency off",
        ShortDescription = "Turns off the see-through effect on the taskbar, Start and windows.",
        Details = new TweakDetails(
            "Settings › Personalisation › Colours › Transparency effects off: " +
            "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize › EnableTransparency = 0.",
            "The blur behind the taskbar and Start is drawn by the graphics card all the time.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.Appearance, "The taskbar, Start and some windows are solid instead of see-through.")],
            "Games themselves don't use it; it's a small saving on the desktop."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.CleanerWindows,
        Risk = Risk.Safe,
        Flags = TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["transparency", "blur", "acrylic", "taskbar", "visual effects"],
        WhatCanHappen = ["The taskbar and Start look solid instead of see-through."],
        PostActions = [PostAction.BroadcastColorSet],
        Values = [RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0)],
    };

    /// <summary>The "Let apps run in the background" switch for Store apps.</summary>
    public static RegistryTweak BackgroundAppsOff { get; } = new()
    {
        Id = TweakId.Parse("fps.background-apps-off"),
        Source = new TweakSource(Confidence.Documented, "On (apps may run in the background).",
            [Src.CspPrivacy, Src.WinUtil], "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.GeneralCore,
        Name = "Background apps off",
        ShortDescription = "Stops Windows Store apps running in the background when you aren't using them.",
        Details = new TweakDetails(
            "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\BackgroundAccessApplications › GlobalUserDisabled = 1 and " +
            "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Search › BackgroundAppGlobalToggle = 0.",
            "Store apps such as Mail, Weather or Xbox keep running in the background to fetch news and notifications.",
            "Switch the tweak off and sign out: both values go back to what they were.",
            [new SideEffect(SideEffectKind.Notifications, "Some Store apps stop sending notifications or live tiles until you open them.")],
            "Desktop programs (Steam, Discord, browsers) aren't affected."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Safe,
        Restart = RestartKind.SignOut,
        Flags = TweakFlags.PerUser | TweakFlags.PersonalPreference,
        Added = Added,
        Keywords = ["background apps", "store apps", "notifications", "background"],
        WhatCanHappen = ["Some Store apps stop sending notifications until you open them."],
        Values =
        [
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", 1),
            RegistryTweak.DWord(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search", "BackgroundAppGlobalToggle", 0),
        ],
    };

    /// <summary>Power throttling, which slows programs Windows thinks are in the background.</summary>
    public static RegistryTweak PowerThrottlingOff { get; } = new()
    {
        Id = TweakId.Parse("fps.power-throttling-off"),
        Source = new TweakSource(Confidence.CommunityVerified, "Not set (power throttling on).",
            [Src.CallNtPowerInformation, Src.DjdallmannWinKernel], "Windows 10 (1709+) and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.HardwareCpu,
        Name = "Power throttling off",
        ShortDescription = "Stops Windows slowing down programs it thinks are in the background, such as a game behind a second window.",
        Details = new TweakDetails(
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling › PowerThrottlingOff = 1.",
            "Windows runs programs it sees as background work on the slowest cores at low speed. A game, voice chat or " +
            "recorder behind another window can be caught by it.",
            "Switch the tweak off and restart: the value is removed and power throttling is back.",
            [new SideEffect(SideEffectKind.MorePower, "Background programs run at full speed and use more power."), RestartEffect],
            "Helps most on processors with efficiency cores; on a desktop plugged in Windows throttles little anyway."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        LaptopRisk = Risk.Moderate,
        Warnings = TweakWarnings.LaptopBattery,
        Restart = RestartKind.Restart,
        Added = Added,
        Keywords = ["power throttling", "efficiency cores", "background", "EcoQoS", "CPU"],
        WhatCanHappen = ["Background programs use more power.", "On a laptop the battery runs down faster."],
        Values = [RegistryTweak.DWord(@"HKLM\SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1)],
    };

    /// <summary>
    /// Win32PrioritySeparation. Without a picked value an earlier custom value is kept under the
    /// tweak's control (see Win32PriorityTweak).
    /// </summary>
    public static Win32PriorityTweak Win32PrioritySeparation { get; } = new()
    {
        Id = TweakId.Parse("fps.win32-priority-separation"),
        Source = new TweakSource(Confidence.Documented, "2 (Windows' default: short, variable time slices, 3:1 boost).",
            [Src.Win32Priority, Src.ValleyOfDoomPcTuning], "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.HardwareCpu,
        Name = "Active Window CPU Priority",
        ShortDescription = "Sets how much more processor time the window you're using gets than everything in the background.",
        Details = new TweakDetails(
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl › Win32PrioritySeparation = the value you pick " +
            "(time-slice length, fixed or variable, and the boost for the window in front).",
            "A game in front gets its threads run sooner and longer, which some players find smoother.",
            "Switch the tweak off: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.Other, "Programs behind the game, such as voice chat or a recorder, get less processor time.")],
            "Measured differences are small and depend on the game; 0x26 (38) is the value most guides use."),
        Impact = Impact.Situational,
        Risk = Risk.Moderate,
        Added = Added,
        Keywords = ["Win32PrioritySeparation", "priority", "foreground", "time slice", "quantum", "CPU"],
        WhatCanHappen = ["Background programs get less processor time while you play."],
    };

    /// <summary>Core parking of the active plan: every core stays unparked.</summary>
    public static PowerPlanTweak CoreParkingOff { get; } = new()
    {
        Id = TweakId.Parse("fps.core-parking-off"),
        Source = new TweakSource(Confidence.Documented, "Set by the plan and processor (cores park when idle).",
            [Src.PowerCfg, "https://learn.microsoft.com/en-us/windows-server/administration/performance-tuning/hardware/power/power-performance-tuning"],
            "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.HardwareCpu,
        Name = "Core parking off",
        ShortDescription = "Keeps every processor core ready, so none has to be woken when a game needs it.",
        Details = new TweakDetails(
            "Active power plan › Processor power management › Processor performance core parking min cores → 100% " +
            "(plugged in; on desktops also on battery).",
            "Parked cores take a moment to wake when the load jumps, which can show as a stutter.",
            "Switch the tweak off: the setting goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "The processor uses a little more power when idle.")],
            "Don't use it on a Ryzen X3D with two CCDs: parking keeps games on the cache cores."),
        Impact = Impact.Situational,
        Risk = Risk.Moderate,
        Warnings = TweakWarnings.LaptopBattery,
        Phase = TweakPhase.PowerSettings,
        Added = Added,
        Keywords = ["core parking", "CPMINCORES", "cores", "power plan", "CPU"],
        WhatCanHappen = ["The processor uses a little more power while idle."],
        AppliesWhen = s => s.Cpu.IsDualCcdX3D
            ? Applicability.No(Loc.T("Ryzen X3D with two CCDs: core parking keeps games on the cache cores, so it stays on."))
            : Applicability.Yes,
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubProcessor, PowerPlanTweaks.CoreParkingMinCores, 100, "CPMINCORES")],
    };
}
