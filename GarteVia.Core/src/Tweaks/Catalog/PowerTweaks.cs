using GarteVia.Core.Changes;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Sleep, hibernation and device power saving: the Power section of General › Core. Most use a
/// little more power.
/// </summary>
public static class PowerTweaks
{
    /// <summary>
    /// Every tweak in this class reads this one value for its Added property. Static initializers
    /// run in textual order, so it must stay above them.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>Hibernation off, which also turns off Fast startup and deletes hiberfil.sys.</summary>
    public static FixedChangeTweak HibernationOff { get; } = new()
    {
        Id = TweakId.Parse("gen.hibernation-off"),
        Source = new TweakSource(Confidence.Documented, "On (Fast startup uses it).",
            [Src.SystemPowerStates, Src.PowerCfg], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPower,
        Name = "Hibernation off",
        ShortDescription = "Turns hibernation off and frees the space of its file (often several GB) on your system drive.",
        Details = new TweakDetails(
            "Hibernation off (powercfg /hibernate off): Windows deletes C:\\hiberfil.sys.",
            "The hibernation file takes up to as much space as your memory. Fast startup also uses it, and can keep " +
            "a problem alive across a shutdown.",
            "Switch the tweak off: hibernation is turned back on (powercfg /hibernate on).",
            [new SideEffect(SideEffectKind.FeaturesStop, "No Hibernate in the power menu, and no Fast startup: starting from off takes a few seconds longer.")],
            "Sleep keeps working. A laptop with a flat battery can't save your work to disk."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.MoreDiskSpace,
        Risk = Risk.Safe,
        Added = Added,
        Keywords = ["hibernation", "hiberfil", "fast startup", "disk space", "powercfg"],
        WhatCanHappen = ["No Hibernate in the power menu.", "Starting from off takes a few seconds longer (no Fast startup)."],
        Changes = [new HibernationChange(false)],
    };

    /// <summary>Hybrid sleep of the active plan.</summary>
    public static PowerPlanTweak HybridSleepOff { get; } = new()
    {
        Id = TweakId.Parse("gen.hybrid-sleep-off"),
        Source = new TweakSource(Confidence.Documented, "On for desktops, off for laptops.",
            [Src.HybridSleep, Src.PowerCfg], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPower,
        Name = "Hybrid sleep off",
        ShortDescription = "Sleep no longer also writes your memory to disk, so the PC goes to sleep and wakes faster.",
        Details = new TweakDetails(
            "Active power plan › Sleep › Allow hybrid sleep → Off (plugged in; on desktops also on battery).",
            "Hybrid sleep writes everything in memory to disk each time the PC sleeps, in case the power fails.",
            "Switch the tweak off: the setting goes back to what it was.",
            [new SideEffect(SideEffectKind.Other, "If the power fails while the PC sleeps, unsaved work is lost.")],
            "A small convenience; it doesn't change anything in games."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.SleepAndWakeControl,
        Risk = Risk.Safe,
        Phase = TweakPhase.PowerSettings,
        Added = Added,
        Keywords = ["hybrid sleep", "sleep", "power plan"],
        WhatCanHappen = ["A power cut while the PC sleeps loses unsaved work."],
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubSleep, PowerPlanTweaks.HybridSleep, 0, "HYBRIDSLEEP")],
    };

    /// <summary>The sleep timeout while plugged in; on battery the PC still sleeps.</summary>
    public static PowerPlanTweak SleepTimeoutOff { get; } = new()
    {
        Id = TweakId.Parse("gen.sleep-timeout-off"),
        Source = new TweakSource(Confidence.Documented, "30 minutes plugged in (Balanced).",
            [Src.SleepIdle, Src.PowerCfg], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPower,
        Name = "Never sleep when plugged in",
        ShortDescription = "The PC doesn't go to sleep by itself while it's plugged in, for example during a long download.",
        Details = new TweakDetails(
            "Active power plan › Sleep › Sleep after → Never, when plugged in. The on-battery time isn't changed.",
            "A download, stream or game left running stops when the PC falls asleep.",
            "Switch the tweak off: the time goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "The PC stays on until you put it to sleep or shut it down.")],
            "You can still put the PC to sleep yourself."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.SleepAndWakeControl,
        Risk = Risk.Safe,
        Phase = TweakPhase.PowerSettings,
        PluggedInOnly = true,
        Added = Added,
        Keywords = ["sleep", "sleep after", "never sleep", "power plan", "timeout"],
        WhatCanHappen = ["The PC stays on until you put it to sleep yourself."],
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubSleep, PowerPlanTweaks.SleepIdle, 0, "STANDBYIDLE")],
    };

    /// <summary>Sleep itself (S1–S3) in the active plan.</summary>
    public static PowerPlanTweak SleepOffCompletely { get; } = new()
    {
        Id = TweakId.Parse("gen.sleep-off-completely"),
        Source = new TweakSource(Confidence.Documented, "On.", [Src.AllowSleepStates, Src.PowerCfg], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPower,
        Name = "Sleep off completely",
        ShortDescription = "Removes Sleep: the PC never sleeps, not by itself and not from the power menu.",
        Details = new TweakDetails(
            "Active power plan › Sleep › Allow standby states → Off (plugged in; on desktops also on battery).",
            "Some PCs wake up with a black screen, a dropped USB device or a lost network connection.",
            "Switch the tweak off: sleep is allowed again.",
            [new SideEffect(SideEffectKind.FeaturesStop, "No Sleep in the power menu, and the PC never sleeps by itself."),
             new SideEffect(SideEffectKind.MorePower, "The PC stays on until you shut it down.")],
            "Only worth it if waking from sleep causes problems on your PC."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.SleepAndWakeControl,
        Risk = Risk.Moderate,
        Warnings = TweakWarnings.LaptopBattery,
        Phase = TweakPhase.PowerSettings,
        Added = Added,
        Keywords = ["sleep", "standby", "power menu", "wake problems"],
        WhatCanHappen = ["No Sleep in the power menu.", "The PC stays on until you shut it down."],
        AppliesWhen = s => s.Power.IsModernStandby
            ? Applicability.No(Loc.T("This PC uses Modern Standby, which this setting doesn't control."))
            : Applicability.Yes,
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubSleep, PowerPlanTweaks.AllowSleep, 0, "ALLOWSTANDBY")],
    };

    /// <summary>The energy estimation engine, which works out each app's battery use.</summary>
    public static RegistryTweak EnergyEstimationOff { get; } = new()
    {
        Id = TweakId.Parse("gen.energy-estimation-off"),
        Source = new TweakSource(Confidence.CommunityVerified, "Not set (on).",
            [Src.DjdallmannWinKernel, Src.WindowsMize], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPower,
        Name = "Energy estimation off",
        ShortDescription = "Stops Windows working out how much battery each app uses.",
        Details = new TweakDetails(
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power › EnergyEstimationEnabled = 0.",
            "Windows keeps measuring every app's power use in the background, for the Battery usage page.",
            "Switch the tweak off and restart: the value is removed and energy estimation is back.",
            [new SideEffect(SideEffectKind.FeaturesStop, "Settings › Battery usage per app stays empty."),
             new SideEffect(SideEffectKind.Restart, "Takes effect after a restart.")],
            "The work it saves is small."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FewerBackgroundApps,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Added = Added,
        Keywords = ["energy estimation", "battery usage", "power", "background"],
        WhatCanHappen = ["The Battery usage page no longer shows each app's use."],
        Values = [RegistryTweak.DWord(@"HKLM\SYSTEM\CurrentControlSet\Control\Power", "EnergyEstimationEnabled", 0)],
    };

    /// <summary>Power saving of the USB root hubs.</summary>
    public static UsbHubPowerTweak UsbHubPowerSavingOff { get; } = new()
    {
        Id = TweakId.Parse("gen.usb-hub-power-saving-off"),
        Source = new TweakSource(Confidence.Documented, "On (Windows may turn the hub off to save power).",
            [Src.DeviceIdleUserControl], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPower,
        Name = "USB hub power saving off",
        ShortDescription = "Windows no longer turns off USB hubs to save power, which can disconnect everything plugged into them.",
        Details = new TweakDetails(
            "Device Manager › each USB Root Hub › Power Management › \"Allow the computer to turn off this device to save power\" off.",
            "When Windows turns a hub off, every device on it disconnects and has to wake again.",
            "Switch the tweak off: each hub's switch goes back to how it was.",
            [new SideEffect(SideEffectKind.MorePower, "USB hubs stay powered while idle.")],
            "Only helps if USB devices drop out; most PCs never notice."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FixesDeviceDropOuts,
        Risk = Risk.Safe,
        Added = Added,
        Keywords = ["USB", "hub", "power management", "drop-outs", "device manager"],
        WhatCanHappen = ["USB hubs use a little more power while idle."],
        NoChangesReason = "No USB hub on this PC has a power saving switch.",
    };

    /// <summary>Idle power saving of the audio drivers.</summary>
    public static AudioIdlePowerTweak AudioPowerSavingOff { get; } = new()
    {
        Id = TweakId.Parse("gen.audio-power-saving-off"),
        Source = new TweakSource(Confidence.Documented, "Set by each audio driver.",
            [Src.PortClsPower, Src.AudioIdleTimer], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.GeneralPower,
        Name = "Audio power saving off",
        ShortDescription = "Keeps your sound device awake, so sound doesn't pop, crackle or start late after a quiet moment.",
        Details = new TweakDetails(
            "For each audio driver with power settings: HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\" +
            "{4d36e96c-e325-11ce-bfc1-08002be10318}\\<driver>\\PowerSettings › ConservationIdleTime, PerformanceIdleTime " +
            "and IdlePowerState = 0.",
            "An idle sound device drops to low power, and waking it can cut off the start of a sound or make it pop.",
            "Switch the tweak off and restart: each value goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "The sound device stays powered while idle."),
             new SideEffect(SideEffectKind.Restart, "Takes effect after a restart.")],
            "Only helps if your sound pops or starts late; most devices are fine either way."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FixesDeviceDropOuts,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Added = Added,
        Keywords = ["audio", "sound", "power saving", "crackle", "pop", "idle"],
        WhatCanHappen = ["The sound device uses a little more power while idle.", "Needs a restart."],
        NoChangesReason = "No audio driver on this PC has power settings.",
    };

    /// <summary>Every tweak in this class, in the Power section's order.</summary>
    public static IReadOnlyList<ITweak> All { get; } =
    [
        HibernationOff,
        HybridSleepOff,
        SleepTimeoutOff,
        SleepOffCompletely,
        EnergyEstimationOff,
        UsbHubPowerSavingOff,
        AudioPowerSavingOff,
    ];
}
