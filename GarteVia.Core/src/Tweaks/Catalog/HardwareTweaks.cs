namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The Hardware page's tweaks for peripherals and drives: USB 3 link power, drive power saving,
/// hard disks spinning down, NTFS last-access times and write-cache flushing.
/// </summary>
public static class HardwareTweaks
{
    /// <summary>
    /// Every tweak in this class reads this one value for its Added property. Static initializers
    /// run in textual order, so it must stay above them.
    /// </summary>
    private static readonly DateOnly Added = new(2026, 10, 2);

    /// <summary>USB 3 Link Power Management of the active plan.</summary>
    public static PowerPlanTweak Usb3LinkPowerOff { get; } = new()
    {
        Id = TweakId.Parse("hw.usb3-link-power-off"),
        Source = new TweakSource(Confidence.Documented, "Moderate power savings (Balanced).",
            [Src.PowerCfg, Src.DeviceIdleUserControl], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwarePeripherals,
        Name = "USB 3 link power saving off",
        ShortDescription = "Keeps USB 3 connections at full power, so fast USB devices don't stutter or drop out when they wake.",
        Details = new TweakDetails(
            "Active power plan › USB settings › USB 3 Link Power Management → Off (plugged in; on desktops also on battery).",
            "An idle USB 3 link drops into a low-power state, and some devices drop out or stutter as it wakes.",
            "Switch the tweak off: the setting goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "USB 3 ports use a little more power while idle.")],
            "Only helps if a USB 3 device drops out or stutters; most are fine either way."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.FixesDeviceDropOuts,
        Risk = Risk.Safe,
        Phase = TweakPhase.PowerSettings,
        Added = Added,
        Keywords = ["USB 3", "link power management", "power plan", "drop-outs"],
        WhatCanHappen = ["USB 3 ports use a little more power while idle."],
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubUsb, PowerPlanTweaks.Usb3LinkPower, 0, "USB3 Link Power Management")],
    };

    /// <summary>The NVMe idle timeouts of the active plan: 0 turns the drives' own power saving off.</summary>
    public static PowerPlanTweak StoragePowerSavingOff { get; } = new()
    {
        Id = TweakId.Parse("hw.storage-power-saving-off"),
        Source = new TweakSource(Confidence.Documented, "Set by the plan (the drive may power down after a short idle time).",
            [Src.PowerCfg, "https://learn.microsoft.com/en-us/windows-hardware/design/component-guidelines/power-management-for-storage-hardware-devices-nvme"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareStorage,
        Name = "NVMe power saving off",
        ShortDescription = "Stops NVMe drives dropping into their power-saving states, so the first read after a pause isn't delayed.",
        Details = new TweakDetails(
            "Active power plan › Hard disk › Primary NVMe Idle Timeout and Secondary NVMe Idle Timeout → 0 " +
            "(plugged in; on desktops also on battery).",
            "An NVMe drive that powers down when idle takes a moment to answer the next read.",
            "Switch the tweak off: both settings go back to what they were.",
            [new SideEffect(SideEffectKind.MorePower, "The drive uses a little more power and runs a little warmer while idle.")],
            "The delay is a few milliseconds; a game loading a lot at once won't notice it."),
        Impact = Impact.Small,
        Risk = Risk.Safe,
        LaptopRisk = Risk.Moderate,
        Warnings = TweakWarnings.LaptopBattery,
        Phase = TweakPhase.PowerSettings,
        Added = Added,
        Keywords = ["NVMe", "SSD", "APST", "idle timeout", "power plan", "storage"],
        WhatCanHappen = ["The drive runs a little warmer while idle."],
        Settings =
        [
            new PowerSettingSpec(PowerPlanTweaks.SubDisk, PowerPlanTweaks.NvmeIdlePrimary, 0, "NVMe primary idle timeout"),
            new PowerSettingSpec(PowerPlanTweaks.SubDisk, PowerPlanTweaks.NvmeIdleSecondary, 0, "NVMe secondary idle timeout"),
        ],
    };

    /// <summary>AHCI Link Power Management (HIPM/DIPM) of the active plan.</summary>
    public static PowerPlanTweak SataLinkPowerOff { get; } = new()
    {
        Id = TweakId.Parse("hw.sata-link-power-off"),
        Source = new TweakSource(Confidence.Documented, "HIPM (Balanced).", [Src.PowerCfg], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareStorage,
        Name = "SATA link power saving off",
        ShortDescription = "Keeps the SATA links to your drives active, so they never wait to wake.",
        Details = new TweakDetails(
            "Active power plan › Hard disk › AHCI Link Power Management - HIPM/DIPM → Active " +
            "(plugged in; on desktops also on battery).",
            "An idle SATA link drops to a low-power state and needs a moment to come back.",
            "Switch the tweak off: the setting goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "A little more power use while idle.")],
            "The delay is tiny; only SATA drives are affected, not NVMe."),
        Impact = Impact.Small,
        Risk = Risk.Safe,
        LaptopRisk = Risk.Moderate,
        Warnings = TweakWarnings.LaptopBattery,
        Phase = TweakPhase.PowerSettings,
        Added = Added,
        Keywords = ["SATA", "AHCI", "HIPM", "DIPM", "link power", "power plan", "storage"],
        WhatCanHappen = ["A little more power use while idle."],
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubDisk, PowerPlanTweaks.AhciLinkPower, 0, "AHCI link power management")],
    };

    /// <summary>Turn off hard disk after → Never, while plugged in.</summary>
    public static PowerPlanTweak DiskIdleOff { get; } = new()
    {
        Id = TweakId.Parse("hw.disk-idle-off"),
        Source = new TweakSource(Confidence.Documented, "20 minutes (Balanced).", [Src.PowerCfg], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareStorage,
        Name = "Hard drives never spin down",
        ShortDescription = "Hard drives keep spinning while the PC is plugged in, so a game on one doesn't freeze while it spins up.",
        Details = new TweakDetails(
            "Active power plan › Hard disk › Turn off hard disk after → Never, when plugged in. The on-battery time isn't changed.",
            "A hard drive that has spun down takes several seconds to spin up again, and the game waits for it.",
            "Switch the tweak off: the time goes back to what it was.",
            [new SideEffect(SideEffectKind.MorePower, "Hard drives keep spinning and using power while the PC is on.")],
            "Only hard drives spin down; SSDs aren't affected."),
        Impact = Impact.Situational,
        Risk = Risk.Safe,
        Phase = TweakPhase.PowerSettings,
        PluggedInOnly = true,
        Added = Added,
        Keywords = ["hard drive", "HDD", "spin down", "turn off hard disk", "power plan"],
        WhatCanHappen = ["Hard drives keep spinning (a faint hum) while the PC is on."],
        Settings = [new PowerSettingSpec(PowerPlanTweaks.SubDisk, PowerPlanTweaks.DiskIdle, 0, "DISKIDLE")],
    };

    /// <summary>NTFS last-access time stamps, turned off and managed by the user.</summary>
    public static RegistryTweak NtfsLastAccessOff { get; } = new()
    {
        Id = TweakId.Parse("hw.ntfs-last-access-off"),
        Source = new TweakSource(Confidence.Documented, "System managed (off on most drives).",
            ["https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/fsutil-behavior"], "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareStorage,
        Name = "NTFS last-access times off",
        ShortDescription = "Windows no longer writes the time each file was last opened, which saves a write on every read.",
        Details = new TweakDetails(
            "fsutil behavior set disablelastaccess 1: HKLM\\SYSTEM\\CurrentControlSet\\Control\\FileSystem › " +
            "NtfsDisableLastAccessUpdate = 0x80000001 (off, set by you).",
            "Updating the last-access time adds a small write each time a file is read.",
            "Switch the tweak off and restart: the value goes back to what it was.",
            [new SideEffect(SideEffectKind.Other, "\"Date accessed\" in File Explorer stops changing; a few backup tools use it."),
             new SideEffect(SideEffectKind.Restart, "Takes effect after a restart.")],
            "On most PCs Windows already leaves it off; this keeps it that way."),
        Impact = Impact.Small,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Added = Added,
        Keywords = ["NTFS", "last access", "fsutil", "disablelastaccess", "storage"],
        WhatCanHappen = ["\"Date accessed\" in File Explorer stops changing."],
        Values = [RegistryTweak.DWord(@"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisableLastAccessUpdate", 0x80000001)],
    };

    /// <summary>Windows' write-cache buffer flushing on every disk.</summary>
    public static DiskWriteCacheTweak DiskWriteCacheFlushOff { get; } = new()
    {
        Id = TweakId.Parse("high.disk-write-cache-flush-off"),
        Source = new TweakSource(Confidence.Documented, "Off (Windows flushes the write cache).",
            ["https://learn.microsoft.com/en-us/troubleshoot/windows-server/backup-and-storage/turn-disk-write-caching-on-off"],
            "Windows 10 and 11"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.HardwareStorage,
        Name = "Disk write-cache flushing off",
        ShortDescription = "Windows stops forcing your drives to empty their write cache, which can speed up writing lots of small files.",
        Details = new TweakDetails(
            "Device Manager › each SATA and NVMe disk › Policies › \"Turn off Windows write-cache buffer flushing on the device\" on: " +
            "HKLM\\SYSTEM\\CurrentControlSet\\Enum\\<disk>\\Device Parameters\\Disk › CacheIsPowerProtected = 1.",
            "Windows asks the drive to write its cache out after important writes; skipping that lets the drive work at its own pace.",
            "Switch the tweak off and restart: each disk's value goes back to what it was.",
            [new SideEffect(SideEffectKind.Other, "If the power fails or the PC crashes, files being written can be lost or damaged."),
             new SideEffect(SideEffectKind.Restart, "Takes effect after a restart.")],
            "Only safe with a UPS or a laptop battery; games load the same either way."),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.High,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["write cache", "buffer flushing", "CacheIsPowerProtected", "disk", "storage"],
        WhatCanHappen = ["A power cut or crash can damage files being written.", "Needs a restart."],
        NoChangesReason = "No SATA or NVMe disk was found.",
    };

    /// <summary>Every tweak in this class.</summary>
    public static IReadOnlyList<ITweak> All { get; } =
    [
        Usb3LinkPowerOff,
        StoragePowerSavingOff,
        SataLinkPowerOff,
        DiskIdleOff,
        NtfsLastAccessOff,
        DiskWriteCacheFlushOff,
    ];
}
