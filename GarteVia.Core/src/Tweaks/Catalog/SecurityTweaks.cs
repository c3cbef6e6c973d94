/*
 * Declares the security tweak descriptors as static, init-only objects and sorts them into two
 * groups: the SMBv1 switch goes in All, and the three high-risk switches (Memory Integrity, VBS
 * and the hypervisor launch) go in Held. Each descriptor carries its user-facing text, risk and
 * flags, plus its list of changes. The changes are registry DWord writes under the DeviceGuard or
 * LanmanServer keys, or one BCD element change. The high-risk descriptors also carry an
 * AppliesWhen check over the system snapshot. Those checks share one order: the
 * HighRiskTweaks.Common gate runs first and its refusal is returned unchanged, then each tweak
 * adds its own refusals. Static initializers run in declaration order, so the shared values sit
 * above the tweaks that read them and the two lists sit below the tweaks they hold.
 */
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>High risk tweaks about Microsoft's security settings.</summary>
public static class SecurityTweaks
{
    /// <summary>
    /// Every tweak below copies this through Added = Added, so it must be declared above them. A
    /// tweak initialized earlier would read the default DateOnly instead of this value.
    /// </summary>
    public static readonly DateOnly Added = new (2026, 12, 1);
    /// <summary>
    /// Base key shared by two tweaks. VbsOff writes EnableVirtualizationBasedSecurity directly on
    /// it, while MemoryIntegrityOff appends the Scenarios\HypervisorEnforcedCodeIntegrity subkey
    /// for its Enabled value.
    /// </summary>
    private const string DeviceGuard = @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard";
    /// <summary>
    /// Source link cited by all three high-risk tweaks: first in MemoryIntegrityOff's list and
    /// second in the lists of VbsOff and HypervisorOff.
    /// </summary>
    private const string GamingPerformanceDoc =
        "https://support.microsoft.com/en-us/topic/a255f612-2949-4373-a566-ff6f3f474613";
    /// <summary>
    /// Source link cited by MemoryIntegrityOff and VbsOff; HypervisorOff cites a boot configuration
    /// reference in its place.
    /// </summary>
    private const string HvciDoc =
        "https://learn.microsoft.com/en-us/windows/security/hardware-security/enable-virtualization-based-protection-of-code-integrity";

    /// <summary>
    /// Expression-bodied, so each read builds a new SideEffect and it never depends on where it
    /// sits among the static initializers. Each of the four tweaks appends it as its last side
    /// effect, matching its Restart = RestartKind.Restart.
    /// </summary>
    private static SideEffect RestartEffect => new (SideEffectKind.Restart, "Takes effect after a restart.");

    /// <summary>
    /// Turn off Memory Integrity. Microsoft's own gaming article says Memory Integrity "might lower performance
    /// in some games" and says users who want to reduce that impact may turn it off. So this tweak is about the
    /// setting Microsoft itself sometimes tells gamers to switch off. Not an official Microsoft FPS performance
    /// preset, so it is labelled <see cref="Confidence.Documented"/>, impact situational, risk High.
    /// </summary>
    public static FixedChangeTweak MemoryIntegrityOff { get; } = new ()
    {
        Id = TweakId.Parse("high.memory-integrity-off"),
        Source = new TweakSource(Confidence.Documented,
            "On where the PC supports it (most new Windows 11 PCs).", [GamingPerformanceDoc, HvciDoc], "Windows 10 and 11"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.AdvancedSecurity,
        Warnings = TweakWarnings.AntiCheat | TweakWarnings.Security,
        Name = "Memory Integrity off",
        ShortDescription = "Turns off Memory Integrity (Core isolation), which Microsoft says can lower performance in some games.",
        Details = new TweakDetails(
            WhatItChanges: "Windows Security › Device security › Core isolation › Memory integrity off: "
                + @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity › Enabled = 0.",
            Why: "Microsoft's own gaming advice says Memory Integrity can lower performance in some games and that you can turn it off while you play.",
            HowToUndo: "Switch the tweak off and restart: Memory Integrity comes back on.",
            SideEffects: new[]
            {
                new SideEffect(SideEffectKind.SecurityReduced, "Malicious drivers have an easier time getting into Windows."),
                new SideEffect(SideEffectKind.Other, "Some anti-cheat (Vanguard, FACEIT) may refuse to start until you turn it back on."),
                new SideEffect(SideEffectKind.Other, "Windows Security shows a warning."),
                RestartEffect,
            },
            HonestyNote: "Gains are small on recent processors and only show in some games."),
        Impact = Impact.Situational,
        Risk = Risk.High,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["Memory Integrity", "HVCI", "Core isolation", "VBS", "gaming performance"],
        WhatCanHappen = ["Malicious drivers have an easier time getting in.", "Some games' anti-cheat (Vanguard, FACEIT) may refuse to start.", "Windows Security shows a warning.", "Needs a restart."],
        AppliesWhen = s =>
        {
            // The property pattern matches only a non-null result whose IsApplicable is false. A
            // refusal from the common gate is therefore returned with its own reason, and any
            // other result falls through to the checks below. bootChange is false because this
            // tweak's only change is a registry value.
            if (HighRiskTweaks.Common(s, bootChange: false) is { IsApplicable: false } unsupported) { return unsupported; }
            // Only the policy lock is tested here. With VbsLocked false the tweak applies whether
            // or not Credential Guard is on; with VbsLocked true the next line refuses.
            if (!s.Security.VbsLocked) { return Applicability.Yes; }
            return Applicability.No(Loc.T("Memory Integrity is locked on by a policy on this PC."));
        },
        Changes =
        [
            RegistryTweak.DWord(DeviceGuard + @"\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0),
        ],
    };

    /// <summary>
    /// Turn off virtualisation-based security. VBS is the isolated area Memory Integrity (HVCI) runs in, so with
    /// VBS off HVCI cannot run either. This removes the protection rather than changing how the CPU schedules.
    /// </summary>
    public static FixedChangeTweak VbsOff { get; } = new ()
    {
        Id = TweakId.Parse("high.vbs-off"),
        Source = new TweakSource(Confidence.Documented,
            "On where the PC supports it.", [HvciDoc, GamingPerformanceDoc], "Windows 10 and 11"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.AdvancedSecurity,
        Warnings = TweakWarnings.AntiCheat | TweakWarnings.Security,
        Name = "Virtualisation security off",
        ShortDescription = "Turns off virtualisation-based security (VBS), the protected memory area Memory Integrity runs in.",
        Details = new TweakDetails(
            WhatItChanges: @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard › EnableVirtualizationBasedSecurity = 0.",
            Why: "VBS keeps a small part of the processor busy all the time. Turning it off can help a little on older processors.",
            HowToUndo: "Switch the tweak off and restart: the value goes back to what it was.",
            SideEffects: new[]
            {
                new SideEffect(SideEffectKind.SecurityReduced, "Memory Integrity, Credential Guard and System Guard can't run."),
                new SideEffect(SideEffectKind.Other, "Some anti-cheat (Vanguard, FACEIT) may refuse to start until you undo it."),
                RestartEffect,
            },
            HonestyNote: "Not possible when VBS is locked on in the firmware (UEFI lock) or Credential Guard needs it."),
        Impact = Impact.Situational,
        Risk = Risk.High,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["VBS", "virtualization-based security", "DeviceGuard", "Core isolation"],
        WhatCanHappen = ["Memory Integrity and Credential Guard can't run.", "Some games' anti-cheat (Vanguard, FACEIT) may refuse to start.", "Needs a restart."],
        AppliesWhen = s =>
        {
            // Same common gate as MemoryIntegrityOff, also with bootChange false, since the one
            // change is a DWord under the DeviceGuard key.
            if (HighRiskTweaks.Common(s, bootChange: false) is { IsApplicable: false } unsupported) { return unsupported; }
            // The lock is tested before Credential Guard. A PC reporting both (VbsLocked true,
            // CredentialGuard true) is therefore refused with this lock message, not the
            // Credential Guard one.
            if (s.Security.VbsLocked) { return Applicability.No(Loc.T("Virtualisation-based security is locked on by a policy on this PC.")); }
            // Unlike MemoryIntegrityOff, this tweak also refuses when Credential Guard is reported
            // on, because the message shown says VBS must then stay on.
            if (s.Security.CredentialGuard) { return Applicability.No(Loc.T("Credential Guard is on, so VBS must stay on.")); }
            // Reached only when the common gate did not refuse and neither the lock nor Credential
            // Guard is reported.
            return Applicability.Yes;
        },
        Changes =
        [
            RegistryTweak.DWord(DeviceGuard, "EnableVirtualizationBasedSecurity", 0),
        ],
    };

    /// <summary>
    /// Stop the Windows hypervisor from starting, through the boot configuration (BCD). It removes far more than
    /// VBS: Hyper-V, WSL 2, Windows Sandbox, Docker Desktop's WSL2 backend and Android apps on Windows 11 all stop,
    /// and Memory Integrity and Credential Guard cannot run. The original boot setting is put back exactly on revert.
    /// </summary>
    public static FixedChangeTweak HypervisorOff { get; } = new ()
    {
        Id = TweakId.Parse("high.hypervisor-off"),
        Source = new TweakSource(Confidence.Documented,
            "Auto when Hyper-V, VBS, WSL 2 or Virtual Machine Platform needs it.",
            ["https://learn.microsoft.com/en-us/windows-hardware/drivers/devtest/bcdedit--set",
             GamingPerformanceDoc],
            "Windows 10 and 11"),
        Category = TweakCategory.HighRisk,
        Tab = TweakTab.AdvancedSecurity,
        Warnings = TweakWarnings.AntiCheat | TweakWarnings.Security,
        Name = "Windows hypervisor off",
        ShortDescription = "Stops the Windows hypervisor starting, so VBS, Hyper-V, WSL 2 and Windows Sandbox can't run.",
        Details = new TweakDetails(
            WhatItChanges: @"Boot setting hypervisorlaunchtype → Off on the current boot entry.",
            Why: "With the hypervisor off, Windows runs directly on the processor without the extra layer VBS and Hyper-V need.",
            HowToUndo: "Switch the tweak off and restart: the boot setting goes back to exactly what it was.",
            SideEffects: new[]
            {
                new SideEffect(SideEffectKind.SecurityReduced, "Memory Integrity, Credential Guard and System Guard can't run."),
                new SideEffect(SideEffectKind.FeaturesStop, "Hyper-V, WSL 2, Windows Sandbox, Docker and Android apps stop working until you undo."),
                new SideEffect(SideEffectKind.Other, "Some anti-cheat (Vanguard, FACEIT) may refuse to start."),
                RestartEffect,
            },
            HonestyNote: "On most new PCs the difference is within a few percent."),
        Impact = Impact.Situational,
        Risk = Risk.Extreme,
        Restart = RestartKind.Restart,
        Phase = TweakPhase.Boot,
        Flags = TweakFlags.ExcludeFromProfiles | TweakFlags.TouchesBootConfiguration,
        Added = Added,
        Keywords = ["hypervisor", "hypervisorlaunchtype", "Hyper-V", "WSL", "bcdedit"],
        WhatCanHappen = ["Hyper-V, WSL 2, Windows Sandbox and Android apps stop working.",
            "Memory Integrity and Credential Guard can't run.",
            "Some games' anti-cheat (Vanguard, FACEIT) may refuse to start.",
            "Needs a restart."],
        AppliesWhen = s =>
        {
            // bootChange is true because the single change is a BCD element rather than a registry
            // value. This matches the TouchesBootConfiguration flag and the Boot phase set above.
            if (HighRiskTweaks.Common(s, bootChange: true) is { IsApplicable: false } unsupported) { return unsupported; }
            // Same two refusals in the same order as VbsOff, so a PC with both the lock and
            // Credential Guard gets the lock message.
            if (s.Security.VbsLocked) { return Applicability.No(Loc.T("Virtualisation-based security is locked on by a policy on this PC.")); }
            // Credential Guard blocks this tweak too. Its message names the hypervisor, the layer
            // the BCD change stops from launching.
            if (s.Security.CredentialGuard) { return Applicability.No(Loc.T("Credential Guard is on, so the hypervisor must stay on.")); }
            // Only after all three gates pass does the tweak apply, leaving the single BCD change
            // (hypervisorlaunchtype as an integer 0) free to be applied.
            return Applicability.Yes;
        },
        Changes =
        [
            new BcdElementChange(Machine.BcdElements.HypervisorLaunchType, Machine.BcdValueType.Integer, 0, "hypervisorlaunchtype"),
        ],
    };

    /// <summary>
    /// General item disabling SMBv1, the protocol behind WannaCry. Documented impact is only "Not for FPS", which is
    /// why the Benefit is Security and the Category is General rather than Performance or Input.
    /// </summary>
    public static RegistryTweak Smb1Off { get; } = new ()
    {
        Id = TweakId.Parse("gen.smb1-off"),
        Source = new TweakSource(Confidence.Documented,
            "Off: SMBv1 isn't installed on Windows 10 (1709+) and 11.",
            ["https://learn.microsoft.com/en-us/windows-server/storage/file-server/troubleshoot/detect-enable-and-disable-smbv1-v2-v3"],
            "Windows 10 and 11"),
        Category = TweakCategory.General,
        Tab = TweakTab.AdvancedSecurity,
        Name = "SMBv1 file sharing off",
        ShortDescription = "Makes sure your PC never shares files over SMBv1, the old protocol WannaCry spread through.",
        Details = new TweakDetails(
            WhatItChanges: @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters › SMB1 = 0.",
            Why: "SMBv1 is decades old and insecure. Microsoft removed it from new Windows installs.",
            HowToUndo: "Switch the tweak off: the value goes back to what it was.",
            SideEffects: new[]
            {
                new SideEffect(SideEffectKind.Other, "Very old devices (some NAS drives and printers from before 2012) can't open folders shared from this PC."),
                RestartEffect,
            },
            HonestyNote: "Already off on most PCs; this makes sure."),
        Impact = Impact.NotForFps,
        Benefit = TweakBenefit.Security,
        Risk = Risk.Safe,
        Restart = RestartKind.Restart,
        Flags = TweakFlags.ExcludeFromProfiles,
        Added = Added,
        Keywords = ["SMB", "SMBv1", "file sharing", "WannaCry"],
        WhatCanHappen = ["Very old devices can't open folders shared from this PC.", "Needs a restart."],
        Values =
        [
            RegistryTweak.DWord(
                @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 0),
        ],
    };

    /// <summary>The tweaks of this group outside the high risk ones.</summary>
    public static IReadOnlyList<ITweak> All { get; } = [Smb1Off];

    /// <summary>The high risk tweaks of this group.</summary>
    public static IReadOnlyList<ITweak> Held { get; } = [MemoryIntegrityOff, VbsOff, HypervisorOff];
}
