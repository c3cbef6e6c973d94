using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Sets DWORD values under the class key of every NVIDIA display driver found
/// on this PC, plus a list of fixed registry values. Nothing is written when
/// no NVIDIA driver key is found.
/// </summary>
public sealed class NvidiaDriverKeyTweak : DeclarativeTweak
{
    /// <summary>Class-key values to set, on every NVIDIA driver key.</summary>
    public IReadOnlyList<(string Value, uint Data)> ClassValues { get; init; } = [];

    /// <summary>Fixed registry values set alongside the driver-key values.</summary>
    public IReadOnlyList<RegistryValueChange> FixedValues { get; init; } = [];

    // The class keys vary per PC, so they are declared by shape:
    // registry.value:<class root>\*\<name>.
    public override IReadOnlyList<GarteVia.Core.Engine.TargetPattern> DeclaredTargets
        => [.. ClassValues.Select(v =>
               new GarteVia.Core.Engine.TargetPattern($"registry.value:{GpuDriverKeys.ClassRoot}\\*\\{v.Value}".ToUpperInvariant())),
           .. FixedValues.Select(GarteVia.Core.Engine.TargetPattern.For)];

    /// <summary>
    /// The changes are worked out from the live registry and system each time this runs, not once
    /// up front. The number of driver keys can differ between PCs and between runs.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // The result can hold more than one key, for example when several NVIDIA display drivers
        // are found. The class values are written to each of them.
        var keys = GpuDriverKeys.FindNvidia(context.Machine.Registry, context.System);
        // If no NVIDIA driver key is found, nothing is returned at all. The FixedValues are
        // skipped too, so they are only ever written together with at least one driver key.
        if (keys.Count == 0)
            return Array.Empty<ChangeSpec>();
        var specs = new List<ChangeSpec>();
        // This is a cross product of keys and class values. For example, 2 driver keys and 3
        // ClassValues give 6 DWORD changes, one for each key and value pair. Each Data is written
        // as a DWORD.
        specs.AddRange(keys.SelectMany(k => ClassValues.Select(
            v => new RegistryValueChange(k.ClassKey, v.Value, new RegistryValue.DWord(v.Data)) as ChangeSpec)));
        // The fixed values are added once, after all the driver-key values, no matter how many
        // keys were found.
        specs.AddRange(FixedValues);
        return specs;
    }

    /// <summary>Applies only when the PC has a physical NVIDIA graphics card.</summary>
    public static Applicability NeedsNvidia(SystemInfo s) =>
        s.Gpus.Any(g => g.Vendor == GpuVendor.Nvidia && g.IsPhysical)
            ? Applicability.Yes
            : Applicability.No(Loc.T("For NVIDIA graphics cards only; this PC doesn't have one."));
}
