using GarteVia.Core.Abstractions;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Actions;

/// <summary>
/// What an action WOULD do — what a review screen shows before anything runs: there's
/// nothing to plan except what it'll remove and where.
/// </summary>
/// <param name="Id">The action's stable identity.</param>
/// <param name="Name">What it is, in customer wording.</param>
/// <param name="Bytes">What it would free, when it's measured in bytes at all — <c>null</c> when it isn't.</param>
/// <param name="Count">How many things, when it's counted in items — <c>null</c> when it isn't.</param>
/// <param name="Locations">Where those live, in customer wording — &quot;Recycle Bin (all drives)&quot;, not a raw path.</param>
/// <param name="Blocker">Why it can't and shouldn't run — <c>null</c> when it can.</param>
public sealed record ActionPlan(
    string Id,
    string Name,
    long? Bytes,
    int? Count,
    IReadOnlyList<string> Locations,
    string? Blocker = null)
{
    /// <summary>True when this is something worth running.</summary>
    public bool HasWork => Blocker is null && Count is null or > 0;
}

/// <summary>
/// What an action did, said in plain language.
/// </summary>
public sealed record ActionOutcome(bool Success, string Summary);

/// <summary>
/// One typed action — something the user asks for once, as opposed to a tweak's
/// ongoing setting. It says what it WOULD do as data, and only then executes.
/// </summary>
public interface IOneShotAction
{
    /// <summary>Stable, never shown: the key a review screen groups on.</summary>
    string Id { get; }

    /// <summary>What it is — customer wording.</summary>
    string Name { get; }

    /// <summary>
    /// One plain sentence on what it does — the subtitle on the Tune Up screen's
    /// button, and the heading the confirm dialog leads with.
    /// </summary>
    string Description { get; }

    /// <summary>How deep it reaches — the confirm dialog's wording hangs off this.</summary>
    Risk Risk { get; }

    /// <summary>
    /// True when what it removes belongs to whoever's signed in.
    /// </summary>
    bool PerUser { get; }

    /// <summary>
    /// Whether this applies to THIS system — same shape as a tweak's.
    /// </summary>
    Applicability IsApplicable(SystemInfo system);

    /// <summary>
    /// What it WOULD do, measured now — not estimated from last time.
    /// </summary>
    Task<ActionPlan> PlanAsync(CancellationToken cancellationToken);

    /// <summary>Does it, and reports one outcome.</summary>
    Task<ActionOutcome> ExecuteAsync(CancellationToken cancellationToken);

    /// <summary>An extra note to show with the action — <c>null</c> when there is none.</summary>
    string? Note => null;
}
