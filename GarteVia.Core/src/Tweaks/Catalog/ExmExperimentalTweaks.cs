/*
 * Declares a catalog of twelve experimental tweaks as static, read-only properties. Each one is
 * built with an object initializer on one of five tweak types: a service start type, registry
 * DWORD values, scheduled tasks, a graphics driver's class key, or disabling devices by ID prefix.
 * Static members initialize in the order they appear in the file, so the shared constants, the
 * MMAgent array and Added are set before any tweak reads them. All comes last, so it only sees
 * tweaks that are already built; moving it higher would fill it with nulls. Tweaks that need a
 * restart build their details through Details, which appends the restart side effect. The
 * scheduled-task and device tweaks have no restart and build TweakDetails directly.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The EXM experimental tweaks: general Windows settings and one NVIDIA option. Each one's Source names where the setting
/// comes from. They're advanced settings and sit on the Advanced / Experimental tab, excluded from Profiles, so nobody
/// applies them by accident.
///
/// Honest about effect: none of them has a measured gain, so each is listed as such. The details say what changes and why,
/// how to undo it, the main side effects, a plain expectation, and (where it applies) that a restart is needed.
/// </summary>
public static class ExmExperimentalTweaks
{
    /// <summary>The date these tweaks were added.</summary>
    public static readonly DateOnly Added = new(2026, 12, 1);

    // The standard Session Manager\Memory Management and GraphicsDrivers roots.
    private const string MemoryManagement = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    /// <summary>
    /// Root used twice. VsyncIdlePauseOff appends \Scheduler to it, and LongerGraphicsHangTimeout
    /// writes TdrDelay directly under it. Changing this string moves both values, but not the paths
    /// spelled out in their Details text.
    /// </summary>
    private const string GraphicsDrivers = @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

    // The Microsoft agent docs that say what the MMAgent cmdlets do (Disable-MMAgent).
    private static readonly string[] MMAgent =
        [ "https://learn.microsoft.com/en-us/powershell/module/mmagent/disable-mmagent" ];

    /// <summary>The restart warning (the setting doesn't take effect until the PC restarts).</summary>
    private static SideEffect RestartEffect => new(SideEffectKind.Restart, "Takes effect after a restart.");

    /// <summary>The details block with the mandatory restart-required side effect.</summary>
    private static TweakDetails Details(
        string changes, string why, string undo, string honest, params SideEffect[] extra)
    {
        // The caller's extras come first and the restart effect is always appended last. With one
        // extra the array is [extra, restart], and with none it holds only the restart effect.
        // Every tweak built through this helper therefore lists the restart warning last.
        SideEffect[] all = [.. extra, RestartEffect];
        // The arguments are passed by position in the order changes, why, undo, side effects,
        // honesty note. This matches the named WhatItChanges, Why, HowToUndo, SideEffects,
        // HonestyNote order used where TweakDetails is built directly. Swapping the helper's
        // string parameters would silently put text in the wrong field.
        return new TweakDetails(changes, why, undo, all, honest);
    }

    // -------- SysMain off --------

    /// <summary>The SysMain service (formerly SuperFetch) stopped and not started on boot.</summary>
    public static ServiceStartTweak SysMainOff { get; } = new()
    {
        Id = TweakId.Parse("gen.sysmain-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "On (Automatic). SysMain runs SuperFetch/prefetch, memory compression and page combining.",
            [ "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services",
              "https://github.com/The-Virtual-Desktop-Team/Virtual-Desktop-Optimization-Tool/blob/main/2009/ConfigurationFiles/Services.json" ],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Name = "SysMain off",
        ShortDescription = "Turns off the SysMain service (SuperFetch). It stops prefetching, memory compression and page combining.",
        Details = Details(
            changes: @"HKLM\SYSTEM\CurrentControlSet\Services\SysMain › Start = 4 (Disabled).",
            why: "SysMain pre-loads apps it thinks you'll open and manages memory compression. On a PC with plenty of RAM and an SSD, "
               + "some people prefer it off.",
            undo: "Switch the tweak off and restart: SysMain's start type goes back to exactly what it was.",
            honest: "No measured FPS gain. On a hard drive or a low-RAM PC, apps can launch slower with it off.",
            extra: [ new SideEffect(SideEffectKind.Other, "App pre-loading, memory compression and page combining stop. On an SSD you may not notice.") ]),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "SysMain", "SuperFetch", "prefetch", "memory compression", "service" ],
        NoChangesReason = "The SysMain service isn't on this PC.",
        WhatCanHappen = [ "App pre-loading and memory compression stop.", "Apps may launch slower on a hard drive.", "Needs a restart." ],
        Services = [ "SysMain" ],
    };

    // -------- PrefetchParameters.EnablePrefetcher=0 --------

    /// <summary>The prefetcher value Windows uses (0 off, 1 application launch prefetch, 2 boot, 3 both).</summary>
    public static RegistryTweak PrefetchOff { get; } = new()
    {
        Id = TweakId.Parse("gen.prefetch-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "On for app launch and boot (3).",
            [ "https://github.com/valleyofdoom/PC-Tuning", .. MMAgent ],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Name = "App prefetch off",
        ShortDescription = "Stops Windows prefetching apps and games to speed up their launch. The Prefetch folder stops filling.",
        Details = Details(
            changes: @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters › EnablePrefetcher = 0 (0 off, 1 app launch, 2 boot, 3 both).",
            why: "The prefetcher records what each app reads when it starts, so Windows can load it faster next time. Some players turn it off on a fast SSD.",
            undo: "Switch the tweak off and restart: the value goes back to what it was.",
            honest: "No measured FPS gain. Apps and games can launch slower, especially from a hard drive.",
            extra: [ new SideEffect(SideEffectKind.Other, "Launches may be a little slower until the first few runs; on an SSD the difference is small.") ]),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "prefetch", "prefetcher", "EnablePrefetcher", "SuperFetch" ],
        WhatCanHappen = [ "Windows stops prefetching app launches.", "Launches can be slower from a hard drive.", "Needs a restart." ],
        Values = [ RegistryTweak.DWord(
            @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters",
            "EnablePrefetcher", 0) ],
    };

    // -------- DisablePageCombining=1 --------

    /// <summary>Windows' memory page combining off.</summary>
    public static RegistryTweak PageCombiningOff { get; } = new()
    {
        Id = TweakId.Parse("gen.page-combining-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "On (the value is absent).",
            [ "https://learn.microsoft.com/en-us/windows-server/administration/performance-tuning/role/hyper-v-server/architecture",
              .. MMAgent ],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Memory page combining off",
        ShortDescription = "Stops Windows merging identical memory pages to save RAM. Uses a little more RAM, a little less CPU.",
        Details = Details(
            changes: @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management › DisablePageCombining = 1.",
            why: "Page combining finds pages of memory with the same contents and keeps just one copy. It costs a little background CPU to save RAM.",
            undo: "Switch the tweak off and restart: the value is removed again (or put back).",
            honest: "No measured FPS gain. Windows uses a little more RAM with it off; on 16 GB or more that's tiny.",
            extra: [ new SideEffect(SideEffectKind.Other, "A little more RAM is used.") ]),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "page combining", "DisablePageCombining", "memory", "RAM" ],
        WhatCanHappen = [ "Windows stops merging identical memory pages.", "A little more RAM is used.", "Needs a restart." ],
        Values = [ RegistryTweak.DWord(MemoryManagement, "DisablePageCombining", 1) ],
    };

    // -------- SvcHostSplitThresholdInKB=FFFFFFFF --------

    /// <summary>Services grouped into fewer processes, as below 3.5 GB RAM (0xFFFFFFFF = never split).</summary>
    public static RegistryTweak ServicesGrouped { get; } = new()
    {
        Id = TweakId.Parse("gen.svchost-grouped"),
        Source = new TweakSource(
            Confidence.Documented,
            "Services run in separate processes on PCs with 3.5 GB RAM or more (threshold 0x380000 KB).",
            [ "https://learn.microsoft.com/en-us/windows/application-management/svchost-service-refactoring" ],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Keep services grouped",
        ShortDescription = "Runs Windows services together in fewer svchost processes, as on low-RAM PCs. Saves memory; loses some isolation.",
        CardDescription = "Runs Windows services together in fewer svchost processes. Saves memory; loses some isolation.",
        Details = Details(
            changes: @"HKLM\SYSTEM\CurrentControlSet\Control › SvcHostSplitThresholdInKB = 0xFFFFFFFF (above any amount of RAM, so services stay grouped).",
            why: "On PCs with 3.5 GB RAM or more, Windows runs each service in its own process for reliability and security. Grouping them saves memory.",
            undo: "Switch the tweak off and restart: the value goes back to what it was.",
            honest: "No measured FPS gain. You lose the benefits of separate processes: one crashing service can take its group down.",
            extra: [ new SideEffect(SideEffectKind.SecurityReduced, "Services share processes again, so one crash affects its group and they're less isolated.") ]),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "svchost", "services", "SvcHostSplitThresholdInKB", "memory" ],
        WhatCanHappen = [ "Services run in fewer processes, saving memory.", "One service crash can affect its group.", "Needs a restart." ],
        Values = [ RegistryTweak.DWord(
            @"HKLM\SYSTEM\CurrentControlSet\Control", "SvcHostSplitThresholdInKB", 0xFFFFFFFF) ],
    };

    // -------- MemoryDiagnostic tasks --------

    /// <summary>The three Microsoft memory-diagnostic tasks, disabled.</summary>
    public static ScheduledTasksTweak MemoryDiagnosticsOff { get; } = new()
    {
        Id = TweakId.Parse("gen.memory-diagnostics-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "Enabled (where present).",
            [ "https://github.com/The-Virtual-Desktop-Team/Virtual-Desktop-Optimization-Tool/blob/main/2009/ConfigurationFiles/ScheduledTasks.json" ],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Automatic memory checks off",
        ShortDescription = "Stops Windows scheduling a RAM test by itself. You can still run the Memory Diagnostic yourself.",
        Details = new TweakDetails(
            WhatItChanges: @"Disables the ticked Task Scheduler › Microsoft › Windows › MemoryDiagnostic tasks. Nothing is deleted.",
            Why: "After a crash, Windows can offer or schedule a RAM test. Some players don't want it running maintenance by itself.",
            HowToUndo: "Switch the tweak off: exactly the tasks that were enabled are enabled again.",
            SideEffects:
            [
                new SideEffect(SideEffectKind.FeaturesStop, "After a crash, Windows no longer offers or schedules a memory test, so faulty RAM is found later."),
                new SideEffect(SideEffectKind.Other, "A big Windows update may turn some of them back on."),
            ],
            HonestyNote: "No FPS gain: these tasks run rarely, only when idle, and the scan never runs without your OK."),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "memory diagnostic", "RAM test", "scheduled tasks", "MemoryDiagnostic" ],
        NoChangesReason = "None of the memory-diagnostic tasks are on this PC.",
        WhatCanHappen = [ "Windows stops scheduling RAM tests by itself.", "Faulty RAM would be found later." ],
        Tasks =
        [
            new TweakChoiceValue(@"\Microsoft\Windows\MemoryDiagnostic\ProcessMemoryDiagnosticEvents",
                "Memory diagnostic after system events"),
            new TweakChoiceValue(@"\Microsoft\Windows\MemoryDiagnostic\RunFullMemoryDiagnostic",
                "Monthly full memory diagnostic"),
            new TweakChoiceValue(@"\Microsoft\Windows\MemoryDiagnostic\AutomaticOfflineMemoryDiagnostic",
                "Memory-scan prompt after a crash"),
        ],
    };

    // -------- VsyncIdleTimeout=0 --------

    /// <summary>Keep VSync counting while the screen is idle, instead of the Windows power pause.</summary>
    public static RegistryTweak VsyncIdlePauseOff { get; } = new()
    {
        Id = TweakId.Parse("fps.vsync-idle-pause-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "On (Windows stops counting VSync interrupts after the screen is idle for 10 refreshes).",
            [ "https://learn.microsoft.com/en-us/windows-hardware/drivers/display/saving-energy-with-vsync-control" ],
            "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Screen-idle VSync pause off",
        ShortDescription = "Keeps Windows counting display refreshes even when the screen is idle, instead of pausing to save power.",
        Details = Details(
            changes: @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Scheduler › VsyncIdleTimeout = 0 (the Scheduler key is created if it isn't there).",
            why: "Windows stops counting VSync interrupts after about 160 ms of no drawing, to save power, and resumes the moment something draws. "
               + "Some guides turn the pause off.",
            undo: "Switch the tweak off and restart: the value is removed again (and the Scheduler key, if we created it).",
            honest: "No measured FPS gain: the pause only happens when nothing is drawing, so during gameplay nothing changes. Microsoft marks this a testing setting.",
            extra: [ new SideEffect(SideEffectKind.MorePower, "A little more power at idle, since the display pipeline never pauses.") ]),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "VSync", "VsyncIdleTimeout", "scheduler", "GraphicsDrivers" ],
        WhatCanHappen = [ "Windows stops pausing display counting at idle.", "A little more power at idle.", "Needs a restart." ],
        Values = [ RegistryTweak.DWord(GraphicsDrivers + @"\Scheduler", "VsyncIdleTimeout", 0) ],
    };

    // -------- per-interrupt DPC queueing off (NVIDIA) --------

    /// <summary>The NVIDIA driver's one-per-interrupt DPC queueing off, so pending interrupts are handled in one pass.</summary>
    public static NvidiaDriverKeyTweak NvidiaInterruptsOnePass { get; } = new()
    {
        Id = TweakId.Parse("hw.nvidia-interrupts-one-pass"),
        Source = new TweakSource(
            Confidence.Documented,
            "On Windows the driver queues one DPC per pending GPU interrupt (default).",
            [ "https://github.com/NVIDIA/open-gpu-kernel-modules/blob/main/src/nvidia/interface/nvrm_registry.h",
              "https://github.com/NVIDIA/open-gpu-kernel-modules/blob/main/src/nvidia/src/kernel/gpu/intr/intr.c" ],
            "Windows 10 and 11 with an NVIDIA graphics card"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        Name = "NVIDIA interrupts in one pass",
        ShortDescription = "Makes the NVIDIA driver service all pending GPU interrupts in one go, as it does on Linux, instead of one at a time.",
        CardDescription = "Makes the NVIDIA driver handle all pending GPU interrupts in one pass, as it does on Linux.",
        Details = Details(
            changes: @"The NVIDIA card's driver key › RMDisablePerIntrDPCQueueing = 1 (""disable per-interrupt DPC queueing"").",
            why: "On Windows the driver queues a separate deferred call for each GPU interrupt; on every other OS it handles them in one pass. "
               + "This forces the one-pass behaviour.",
            undo: "Switch the tweak off and restart: the value is removed again. Redo it after a driver update.",
            honest: "No measured gain: it may raise or lower driver latency. Measure with LatencyMon before and after.",
            extra: [ new SideEffect(SideEffectKind.Other, "Must be redone after every graphics driver install.") ]),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Moderate,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "NVIDIA", "interrupts", "DPC", "latency", "RMDisablePerIntrDPCQueueing" ],
        NoChangesReason = "No NVIDIA graphics card was found.",
        AppliesWhen = NvidiaDriverKeyTweak.NeedsNvidia,
        WhatCanHappen = [ "The NVIDIA driver handles GPU interrupts in one pass.", "Must be redone after a driver update.", "Needs a restart." ],
        ClassValues = [ ("RMDisablePerIntrDPCQueueing", 1) ],
    };

    // -------- TdrDelay=10 --------

    /// <summary>A longer graphics hang timeout before Windows resets the driver.</summary>
    public static RegistryTweak LongerGraphicsHangTimeout { get; } = new()
    {
        Id = TweakId.Parse("fps.graphics-hang-timeout-longer"),
        Source = new TweakSource(
            Confidence.Documented,
            "2 seconds (the value is absent).",
            [ "https://learn.microsoft.com/en-us/windows-hardware/drivers/display/tdr-registry-keys" ],
            "Windows 10 and 11"),
        Category = TweakCategory.Fps,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Longer graphics hang timeout",
        ShortDescription = "Gives the graphics card 10 seconds instead of 2 before Windows resets a hung driver. Helps long shader compiles.",
        CardDescription = "Gives the GPU 10 seconds instead of 2 before Windows resets a hung driver. Helps long shader compiles.",
        Details = Details(
            changes: @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers › TdrDelay = 10 "
               + "(seconds Windows waits before it resets a hung graphics driver; default 2). Recovery stays on.",
            why: "Windows resets the graphics driver if it stops responding for 2 seconds. A longer wait stops that firing during a long shader compile or "
               + "heavy compute, which can otherwise look like a crash.",
            undo: "Switch the tweak off and restart: the value is removed again (back to 2 seconds).",
            honest: "No measured FPS gain. Graphics-hang recovery stays on; this only lengthens the wait before it triggers.",
            extra: [ new SideEffect(SideEffectKind.Other, "If the driver really hangs, the screen is frozen a few seconds longer before Windows recovers it.") ]),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "TDR", "TdrDelay", "graphics hang", "shader compile", "driver reset" ],
        WhatCanHappen = [ "The GPU gets longer before Windows resets a hung driver.",
                          "A real hang freezes the screen a little longer.", "Needs a restart." ],
        Values = [ RegistryTweak.DWord(GraphicsDrivers, "TdrDelay", 10) ],
    };

    // -------- DisabledComponents=0x20 (prefer IPv4) --------

    /// <summary>Prefer IPv4 over IPv6, per Microsoft's guidance (IPv6 stays on).</summary>
    public static RegistryTweak PreferIpv4 { get; } = new()
    {
        Id = TweakId.Parse("net.prefer-ipv4"),
        Source = new TweakSource(
            Confidence.Documented,
            "No preference set (the value is absent): Windows prefers IPv6 where available.",
            [ "https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/configure-ipv6-in-windows" ],
            "Windows 10 and 11"),
        Category = TweakCategory.Internet,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Prefer IPv4 over IPv6",
        ShortDescription = "Makes Windows try IPv4 before IPv6. Microsoft's recommended alternative to turning IPv6 off, which we never do.",
        CardDescription = "Makes Windows try IPv4 before IPv6. Microsoft's alternative to turning IPv6 off, which we never do.",
        Details = Details(
            changes: @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters › DisabledComponents = 0x20 (bit 5: prefer IPv4). IPv6 stays on.",
            why: "Some connections work better over IPv4. Microsoft recommends preferring IPv4 in the prefix policies rather than disabling IPv6 (which can break Windows features).",
            undo: "Switch the tweak off and restart: the value is removed again (or put back).",
            honest: "No measured ping gain, and it only matters for servers that have both an IPv4 and an IPv6 address.",
            extra: [ new SideEffect(SideEffectKind.Other, "On some ISPs that give real IPv6 but IPv4 behind carrier-grade NAT, preferring IPv4 can be worse.") ]),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "IPv6", "IPv4", "DisabledComponents", "prefer IPv4" ],
        BlockedWhen = c =>
        {
            // Reads the current DisabledComponents value from the native 64-bit view and blocks
            // only when it is a DWORD other than 0 or 0x20. Worked cases: a missing value or a
            // non-DWORD fails the pattern, so the tweak is not blocked. A value of 0 is not
            // blocked either, and neither is 0x20, which is exactly what this tweak writes. A
            // value such as 0xFF is blocked, so the tweak never overwrites other bits that are
            // already set.
            if (c.Machine.Registry.Read(
                    RegistryPath.Parse(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", RegistryViewKind.Native64), "DisabledComponents")
                .Value is RegistryValue.DWord { Value: not 0 and not 0x20 })
            {
                // A non-null string marks the tweak as blocked and doubles as the message
                // explaining why. It is returned only for the foreign-value case checked above.
                return "Another IPv6 setting is already configured on this PC (DisabledComponents). "
                     + "Combo's Tweaks won't change it so it doesn't undo what you set.";
            }

            // Null means nothing blocks the tweak. This covers an absent value, 0, 0x20 and any
            // non-DWORD value, and leaves the tweak free to write 0x20.
            return null;
        },
        WhatCanHappen = [ "Windows tries IPv4 before IPv6.", "IPv6 stays switched on.", "Needs a restart." ],
        Values = [ RegistryTweak.DWord(
            @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", 0x20) ],
    };

    // -------- motherboard COM/LPT off (ACPI\PNP0500/0501/0400/0401, built-in serial and parallel ports) --------

    /// <summary>The built-in COM and LPT ports disabled in Device Manager.</summary>
    public static DevicePrefixDisableTweak ComLptPortsOff { get; } = new()
    {
        Id = TweakId.Parse("hw.com-lpt-ports-off"),
        Source = new TweakSource(
            Confidence.Documented,
            "On (installed by the motherboard firmware).",
            [ "https://learn.microsoft.com/en-us/windows-hardware/drivers/serports/",
              "https://learn.microsoft.com/en-us/powershell/module/pnpdevice/disable-pnpdevice" ],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Motherboard COM/LPT ports off",
        ShortDescription = "Turns off the motherboard's built-in serial (COM) and parallel (LPT) ports. USB serial adapters aren't touched.",
        Details = new TweakDetails(
            WhatItChanges: @"Device Manager › Ports (COM & LPT) → Disabled, only the built-in ACPI ones (ACPI\PNP0500, PNP0501, PNP0400, PNP0401). "
                   + "USB, PCI and Bluetooth serial devices are left alone.",
            Why: "Most gaming PCs never use the old serial or parallel port. Turning the built-in ones off frees their legacy interrupt.",
            HowToUndo: "Switch the tweak off: the same ports are turned back on.",
            SideEffects: [ new SideEffect(SideEffectKind.FeaturesStop, "Devices on the built-in COM/LPT port stop (UPS serial cables, serial consoles, some industrial and lab gear).") ],
            HonestyNote: "No measured gain. Only touches built-in ports; your USB-to-serial adapter keeps working."),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Moderate,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "COM port", "LPT port", "serial", "parallel", "ports" ],
        NoChangesReason = "No built-in COM or LPT port was found on this PC.",
        WhatCanHappen = [ "The built-in serial and parallel ports turn off." , "A device on a real COM/LPT port stops." ],
        Prefixes = [ @"ACPI\PNP0500", @"ACPI\PNP0501", @"ACPI\PNP0400", @"ACPI\PNP0401" ],
    };

    // -------- MIDI GS Wavetable synth off (SWD\MMDEVAPI\MicrosoftGSWavetableSynth) --------

    /// <summary>The built-in Microsoft GS Wavetable MIDI synth disabled in Device Manager.</summary>
    public static DevicePrefixDisableTweak GsWavetableOff { get; } = new()
    {
        Id = TweakId.Parse("gen.gs-wavetable-off"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "On (installed with Windows).",
            [ "https://learn.microsoft.com/en-us/answers/questions/1601987/is-there-any-way-to-restore-the-microsoft-gs-wavet" ],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Name = "GS Wavetable Synth off",
        ShortDescription = "Turns off Windows' built-in MIDI synthesiser. Only old games and MIDI apps use it.",
        Details = new TweakDetails(
            WhatItChanges: @"Device Manager › Software devices › Microsoft GS Wavetable Synth → Disabled (SWD\MMDEVAPI\MICROSOFTGSWAVETABLESYNTH). "
                   + "The MIDI settings (Drivers32) aren't edited.",
            Why: "The built-in MIDI synth is only used when something plays a MIDI file. Most people never use it.",
            HowToUndo: "Switch the tweak off: the synth is turned back on.",
            SideEffects: [ new SideEffect(SideEffectKind.FeaturesStop, "Old games, DOS emulators and notation apps that play MIDI through it go silent.") ],
            HonestyNote: "No measured gain: the synth only runs while something plays MIDI."),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "GS Wavetable", "MIDI", "synth", "software device" ],
        NoChangesReason = "The Microsoft GS Wavetable Synth isn't on this PC.",
        WhatCanHappen = [ "Windows' built-in MIDI synth turns off.", "Apps that play MIDI through it go silent." ],
        Prefixes = [ @"SWD\MMDEVAPI\MICROSOFTGSWAVETABLESYNTH" ],
    };

    // -------- Remote Desktop device redirector bus off (ROOT\RDPBUS) --------

    /// <summary>The Remote Desktop device redirector bus disabled in Device Manager.</summary>
    public static DevicePrefixDisableTweak RdpBusOff { get; } = new()
    {
        Id = TweakId.Parse("gen.rdp-bus-off"),
        Source = new TweakSource(
            Confidence.CommunityVerified,
            "On.",
            [ "https://learn.microsoft.com/en-us/powershell/module/pnpdevice/disable-pnpdevice" ],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedExperimental,
        Name = "Remote Desktop device bus off",
        ShortDescription = "Turns off the bus that redirects devices into an incoming Remote Desktop session. Your own Remote Desktop still works.",
        CardDescription = "Turns off the bus that redirects devices into incoming Remote Desktop sessions.",
        Details = new TweakDetails(
            WhatItChanges: @"Device Manager › System devices › Remote Desktop Device Redirector Bus → Disabled (ROOT\RDPBUS).",
            Why: "This bus only matters when someone connects to this PC with Remote Desktop and redirects their devices. Most home gamers never do.",
            HowToUndo: "Switch the tweak off: the bus is turned back on.",
            SideEffects: [ new SideEffect(SideEffectKind.FeaturesStop, "When someone remotes into this PC, their redirected USB devices, printers and drives won't appear.") ],
            HonestyNote: "No measured gain. Connecting out from this PC with Remote Desktop is unaffected."),
        Impact = Impact.NoMeasuredGain,
        Risk = Risk.Safe,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Experimental,
        Added = Added,
        Keywords = [ "Remote Desktop", "RDP", "redirector bus", "ROOT\\RDPBUS" ],
        NoChangesReason = "The Remote Desktop Device Redirector Bus isn't on this PC.",
        WhatCanHappen = [ "The Remote Desktop device-redirect bus turns off.", "Redirected devices won't appear in incoming RDP sessions." ],
        Prefixes = [ @"ROOT\RDPBUS" ],
    };

    /// <summary>Every EXM experimental tweak we ship.</summary>
    public static IReadOnlyList<ITweak> All { get; } =
    [
        SysMainOff, PrefetchOff, PageCombiningOff, ServicesGrouped, MemoryDiagnosticsOff,
        VsyncIdlePauseOff, NvidiaInterruptsOnePass, LongerGraphicsHangTimeout, PreferIpv4,
        ComLptPortsOff, GsWavetableOff, RdpBusOff,
    ];
}
