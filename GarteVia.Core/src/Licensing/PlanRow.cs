using System.Collections.Generic;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// Gated-capability matrix row. Each row carries its own icon, label,
/// and tooltip so the view layer renders the table without any
/// hard-coded rows — and three cells positioned per tier so the
/// renderer can't accidentally paint a Premium-tier feature in the
/// Free column. <see cref="Cells"/> is indexed by <see cref="TweakTier"/>:
/// index 0 = Free, 1 = PLUS, 2 = Premium.
/// </summary>
public sealed record PlanRow(
    string Icon,
    string Label,
    string Tooltip,
    IReadOnlyList<PlanCell> Cells)
{
    /// <summary>Cell for the given tier — convenience over `Cells[(int)tier]`.</summary>
    public PlanCell Cell(TweakTier tier) => Cells[(int)tier];

    /// <summary>
    /// These shortcuts index Cells by the enum value, so Cells must hold at least three entries
    /// ordered by tier, or reading them throws ArgumentOutOfRangeException.
    /// </summary>
    public PlanCell Free    => Cells[(int)TweakTier.Free];
    public PlanCell Plus    => Cells[(int)TweakTier.Plus];
    public PlanCell Premium => Cells[(int)TweakTier.Premium];
}
