using GarteVia.Core.Changes;
using GarteVia.Core.Engine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Turns ECC memory off on every NVIDIA card that reports an ECC mode (workstation and
/// data-centre cards), through nvidia-smi. The card switches at the next restart; undone by
/// switching it back on.
/// </summary>
public sealed class NvidiaEccTweak : DeclarativeTweak
{
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [new TargetPattern($"{NvidiaEccChange.KindName}:*".ToUpperInvariant())];

    /// <summary>
    /// Cards whose mode can't be read have no ECC to switch and are skipped; with none left this
    /// returns no changes.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. context.Machine.NvidiaEcc.List()
            .Where(c => c.Pending is not null)
            .Select(c => (ChangeSpec)new NvidiaEccChange(c.Uuid, c.Name, false))];
}
