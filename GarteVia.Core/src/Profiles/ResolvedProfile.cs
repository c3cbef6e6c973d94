using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>Output of <see cref="ProfileResolver.Resolve"/>: what a profile ticks by default and what needs explicit opt-in.</summary>
/// <param name="Quick">Present only for the virtual Quick Optimise profile — the risk-banded plan behind Included.</param>
public sealed record ResolvedProfile(
    ProfileInfo Profile,
    IReadOnlyList<ITweak> Included,
    IReadOnlyList<ITweak> OptIns,
    QuickOptimisePlan? Quick = null);
