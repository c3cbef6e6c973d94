using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// "Turn off Windows write-cache buffer flushing on the device" for every SATA and NVMe disk:
/// CacheIsPowerProtected = 1 under the disk's Device Parameters\Disk key, the switch on the
/// disk's Policies tab in Device Manager.
/// </summary>
public sealed class DiskWriteCacheTweak : DeclarativeTweak
{
    public const string EnumKey = @"HKLM\SYSTEM\CurrentControlSet\Enum";

    /// <summary>SATA and NVMe disks both show up under the storport bus as SCSI\Disk.</summary>
    public const string DiskPrefix = @"SCSI\DISK";

    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [new TargetPattern($"registry.value:{EnumKey}\\{DiskPrefix}**\\Device Parameters\\Disk\\CacheIsPowerProtected".ToUpperInvariant())];

    /// <summary>
    /// One change per disk found; none when no disk is.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. context.Machine.Devices.ListDevices(DiskPrefix)
            .Select(d => (ChangeSpec)new RegistryValueChange(
                RegistryPath.Parse($"{EnumKey}\\{d.InstanceId}\\Device Parameters\\Disk", RegistryViewKind.Native64),
                "CacheIsPowerProtected", new RegistryValue.DWord(1)))];
}
