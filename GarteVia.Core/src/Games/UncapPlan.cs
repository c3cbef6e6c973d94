using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Games;

/// <summary>The Uncap page's changes as one <see cref="ApplyRequest"/>.</summary>
public sealed record UncapPlan(ApplyRequest Request, IReadOnlyList<string> Places)
{
    /// <summary>
    /// A plan with no tweaks needs no apply step, whatever its Places list holds.
    /// </summary>
    public bool IsEmpty => Request.Tweaks.Count == 0;
}
