/*
 * Defines the high-risk tweak catalog: a graphics-card interrupt tweak that writes one registry
 * value per PCI graphics card, and a boot-entry tweak that sets disabledynamictick. Common holds
 * the shared refusal gates, and each tweak's AppliesWhen calls it first and then adds its own
 * check. GpuMsiTweak builds its registry writes from the machine facts in Describe, and its
 * DeclaredTargets gives the fixed wildcard shape that those writes fall under. Released exposes
 * only GpuMsi, while Unreleased holds the dynamic-tick tweak plus SecurityTweaks.Held.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

// High-risk tweaks: they can stop Windows starting, so most of them are held back from the tweak list.
public static class HighRiskTweaks
{
    /// <summary>
    /// Static initializers run in textual order, so GpuMsi must stay above Released; otherwise
    /// Released would capture null instead of this shared instance.
    /// </summary>
    public static DeclarativeTweak GpuMsi { get; } = GpuMsiMode();

    public static IReadOnlyList<ITweak> Released { get; } = [GpuMsi];

    /// <summary>
    /// The spread copies the entries of SecurityTweaks.Held into this list when the type
    /// initializes, and the dynamic-tick tweak is reachable only through it.
    /// </summary>
    public static IReadOnlyList<ITweak> Unreleased { get; } = [DisableDynamicTick(), .. SecurityTweaks.Held];

    /// <summary>
    /// Gates are checked in order and the first failure's reason is returned, so a remote session
    /// on a managed PC reports the managed message. The two boot checks run only when bootChange is
    /// true.
    /// </summary>
    internal static Applicability Common(SystemInfo s, bool bootChange)
    {
        if (s.Arch != Architecture.X64) return Applicability.No(Loc.T("Only for x64 PCs."));
        if (s.Virt.IsSandbox) return Applicability.No(Loc.T("Not available in Windows Sandbox."));
        if (s.Security.IsManaged) return Applicability.No(Loc.T($"This PC is managed by {s.Security.ManagedBy}; High-risk changes are left to your organisation."));
        if (s.Session.IsRemote) return Applicability.No(Loc.T("Not while you're controlling this PC remotely: if Windows didn't start, you couldn't fix it."));
        // Only gates changes that rewrite the current boot entry.
        if (bootChange && s.Boot.Config?.Available != true) return Applicability.No(Loc.T("Boot settings couldn't be read on this PC."));
        // A null BitLocker record is treated as Unknown status, and any non-null blocker message
        // returned for it becomes the refusal reason as it is.
        if (bootChange && (s.Security.BitLocker ?? new BitLockerInfo(BitLockerStatus.Unknown, null)).BootChangeBlocker is { } blocker) return Applicability.No(blocker);
        // Reached only when every gate above passed for the given bootChange.
        return Applicability.Yes;
    }

    /// <summary>
    /// Built as GpuMsiTweak rather than with a fixed Changes list, because the registry paths
    /// depend on which graphics cards the machine facts report.
    /// </summary>
    private static DeclarativeTweak GpuMsiMode() => new GpuMsiTweak
    {
        Id = TweakId.Parse("high.gpu-msi-mode"),
        Source = new TweakSource(Confidence.UnverifiedGain, "Set by the graphics driver (often already on).",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/kernel/enabling-message-signaled-interrupts-in-the-registry",
             "https://github.com/example-author/PC-Tuning#message-signaled-interrupts"], "Windows 10 and 11"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.AdvancedMsi,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        WhatCanHappen =
        [
            "Rarely, a black screen or boot problem with some drivers.",
            "If Windows won't start, start it in Safe Mode and undo it on Combo's Tweaks' Restore screen.",
            "Must be redone after every graphics driver update.",
            "Most PCs see no change: modern drivers already use MSI."
        ],
        Name = "GPU MSI mode",
        ShortDescription = "Switches your graphics card (only) to Message Signaled Interrupts.",
        Details = new(
            "HKLM\\SYSTEM\\CurrentControlSet\\Enum\\<your GPU's PCI instance>\\Device Parameters\\Interrupt Management\\MessageSignaledInterruptProperties › MSISupported = 1.",
            "MSI avoids shared line-based interrupts, which some guides link to lower DPC latency.",
            "Switch the tweak off and restart: the previous value comes back. If Windows won't start: hold Shift while you click Restart (or let Windows fail to start twice), choose Troubleshoot › Advanced options › Startup Settings › Restart › 4 (Safe Mode), then open Combo's Tweaks: its Restore screen undoes the change.",
            [
                new SideEffect(SideEffectKind.Other, "Rare boot or black-screen problems with some drivers (recovery: Safe Mode → Combo's Tweaks Restore screen)."),
                new SideEffect(SideEffectKind.Other, "Must be redone after every graphics driver install."),
                new SideEffect(SideEffectKind.Restart, "Takes effect after a restart.")
            ],
            "Most modern graphics drivers already use MSI, so most PCs see no change."),
        Impact = Impact.NoMeasuredGain, Risk = Risk.High, Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.Retired, Keywords = ["MSI", "interrupts", "GPU", "DPC latency"],
        AppliesWhen = s =>
        {
            // bootChange is false because this tweak edits the registry, not the boot entry, so
            // the boot-config and BitLocker gates are skipped.
            var common = Common(s, bootChange: false);
            if (common is { IsApplicable: false }) return common;
            // Uses the same filter as GpuMsiTweak.Describe, so a Yes here means Describe yields at
            // least one change. A null PnpDeviceId counts as no match, so a machine with only a
            // virtual adapter is refused.
            return !s.Gpus.Any(g => g.IsPhysical && (g.PnpDeviceId?.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase) ?? false))
                ? Applicability.No(Loc.T("No physical PCI graphics card was found.")) : Applicability.Yes;
        },
    };

    /// <summary>
    /// A fixed single BCD change on the boot phase, marked as touching boot configuration.
    /// </summary>
    private static DeclarativeTweak DisableDynamicTick() => new FixedChangeTweak
    {
        Id = TweakId.Parse("high.disable-dynamic-tick"),
        Source = new TweakSource(Confidence.Documented, "Dynamic tick on.", ["https://learn.microsoft.com/en-us/windows-hardware/drivers/devtest/bcdedit--set"], "Windows 10 and 11"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.AdvancedTimer,
        Warnings = TweakWarnings.LaptopBattery,
        WhatCanHappen =
        [
            "Uses more power and runs hotter, especially on laptops.",
            "May cause stutter or no benefit on some PCs.",
            "Needs a restart."
        ],
        Name = "Disable dynamic tick",
        ShortDescription = "Keeps Windows' timer ticking at a fixed rate even when the CPU is idle.",
        Details = new(
            "Boot setting disabledynamictick → Yes on the current boot entry.",
            "Some players report steadier frame times with a fixed timer tick.",
            "Switch the tweak off and restart: the setting is removed again (Windows default).",
            [
                new SideEffect(SideEffectKind.MorePower, "More power use and heat, especially on laptops."),
                new SideEffect(SideEffectKind.Other, "Microsoft documents this option as intended for debugging."),
                new SideEffect(SideEffectKind.Restart, "Takes effect after a restart.")
            ],
            "Very small or no gains on most PCs. It's close to the timer tweaks we deliberately don't do."),
        Impact = Impact.NoMeasuredGain, Risk = Risk.High, Restart = RestartKind.Restart,
        Phase = TweakPhase.Boot, Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.TouchesBootConfiguration,
        Keywords = ["dynamic tick", "timer", "bcdedit"],
        AppliesWhen = s =>
        {
            // bootChange is true since this tweak rewrites the current boot entry, so an
            // unreadable boot config or a BitLocker blocker refuses it.
            var common = Common(s, bootChange: true);
            if (common is { IsApplicable: false }) return common;
            // Checked only after every common gate passes, so Modern Standby is reported last.
            return !s.Power.IsModernStandby ? Applicability.Yes : Applicability.No(Loc.T("Not on Modern Standby PCs: it would stop the PC sleeping properly."));
        },
        Changes = [new BcdElementChange(BcdElements.DisableDynamicTick, BcdValueType.Boolean, 1, "disabledynamictick")],
    };
}

// Turns Message Signaled Interrupts on for every physical PCI graphics card in the machine facts.
public sealed class GpuMsiTweak : DeclarativeTweak
{
    /// <summary>
    /// Shared by DeclaredTargets and Describe so that each real path ends in the same subkey the
    /// declared pattern expects. DeclaredTargets upper-cases the whole pattern, this suffix
    /// included.
    /// </summary>
    private const string Suffix = "Device Parameters\\Interrupt Management\\MessageSignaledInterruptProperties";

    // The declared shape is fixed: the MSISupported value under any PCI instance.
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [new($"registry.value:HKLM\\SYSTEM\\CURRENTCONTROLSET\\ENUM\\PCI\\**\\{Suffix}\\MSISUPPORTED".ToUpperInvariant())];

    /// <summary>
    /// Makes one MSISupported = DWord 1 write per physical PCI graphics card, using the 64-bit
    /// registry view. For example, PnpDeviceId "PCI\VEN_A&amp;DEV_B\3&amp;1" gives
    /// HKLM\SYSTEM\CurrentControlSet\Enum\PCI\VEN_A&amp;DEV_B\3&amp;1\ followed by the suffix,
    /// which matches the ** in DeclaredTargets. If no card matches, the list is empty.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. context.System.Gpus
            .Where(g => g.IsPhysical && (g.PnpDeviceId?.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase) ?? false))
            .Select(g => (ChangeSpec)new RegistryValueChange(
                RegistryPath.Parse("HKLM\\SYSTEM\\CurrentControlSet\\Enum\\" + g.PnpDeviceId + "\\" + Suffix, RegistryViewKind.Native64),
                "MSISupported", new RegistryValue.DWord(1)))];
}
