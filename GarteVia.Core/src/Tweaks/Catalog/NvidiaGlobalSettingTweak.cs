using System.Globalization;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// One global (Base Profile) driver setting as a lock: choosing it writes the value and
/// Restore puts back what it overwrote. Writes nothing when the NVIDIA driver is unavailable.
/// </summary>
public sealed class NvidiaGlobalSettingTweak : DeclarativeTweak
{
    /// <summary>
    /// Driver setting id; shown upper-case hex in the declared target, so 0x7BA09E becomes
    /// "0X007BA09E".
    /// </summary>
    public required uint SettingId { get; init; }
    public required uint SettingValue { get; init; }
    public required string SettingName { get; init; }

    /// <summary>
    /// The target is upper-cased as a whole so it matches keys built the same way in other tweaks.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
    [
        new TargetPattern(
            string.Create(
                    CultureInfo.InvariantCulture,
                    $"nvidia.drs:GLOBAL/0x{SettingId:X8}")
                .ToUpperInvariant()),
    ];

    /// <summary>
    /// With the driver unavailable this yields no changes, so choosing the tweak writes nothing.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        context.Machine.Nvidia.Unavailable is not null
            ? Array.Empty<ChangeSpec>()
            : [new NvidiaDrsChange(DrsTarget.Global, SettingId, SettingValue, SettingName)];
}
