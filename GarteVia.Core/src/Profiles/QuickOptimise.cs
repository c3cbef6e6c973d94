using GarteVia.Core.Engine;
using GarteVia.Core.Hardware;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>
/// <b>Things to do</b> — Easy mode's single screen, and the
/// <b>one-option-per-decision rule</b>. Engine tweaks (the allow-list) collapse into
/// plain-language switches: where the underlying choice is several flags that only make sense
/// together (Power plan, "stay at full speed" means Ultimate Performance), the bundle is one
/// switch that touches every flag it implies. Switches default on only when the
/// measurement says more speed is almost certainly free, and every card under them reads
/// through <see cref="QuickState"/>'s RMCAB vocabulary, never as a device error.
/// Mixed-drive PCs keep every GPU setting per-GPU; where a setting exists only through
/// NVIDIA it is withheld on AMD, and where it exists on AMD but not on NVIDIA the switch
/// appears only with no NVIDIA card in the machine — no toggle may be a no-op there.
/// Pure: plans from observed state only — no clocks, no I/O; the tweak catalogue and the
/// GPU-rows / drives / device-name hooks are injected by the presentation adapter.
/// </summary>
public sealed record QuickOptimisePlan(
    IReadOnlyList<QuickPcFact> Pc,
    IReadOnlyList<string> Notes,
    IReadOnlyList<QuickPick> Picks)
{
    /// <summary>Switches the app flips on by default — the everybody-wants group.</summary>
    public IReadOnlyList<QuickPick> Defaults => [.. Picks.Where(p => p.IsSwitch && p.OnByDefault)];

    /// <summary>The possible-upside group, left off until the user turns it on.</summary>
    public IReadOnlyList<QuickPick> OptIns => [.. Picks.Where(p => p.IsSwitch && !p.OnByDefault)];

    /// <summary>Every tweak any switch on this screen changes when on.</summary>
    public IReadOnlyList<TweakId> AllChanges =>
        [.. Picks.Where(p => p.IsSwitch).SelectMany(p => p.Changes).Distinct()];

    /// <summary>Request for the currently-ON switches — the engine path is just "changes".</summary>
    public static ApplyRequest Request(IEnumerable<QuickPick> picks)
    {
        ArgumentNullException.ThrowIfNull(picks);
        // Only switch picks can contribute changes or options; any other pick passed in is dropped
        // here, so callers may pass a mixed list.
        List<QuickPick> on = [.. picks.Where(p => p.IsSwitch)];
        // Defaulted settings aimed at specific devices — e.g. GPU power limit per NVIDIA card.
        Dictionary<TweakId, string> options = on.Where(p => p.Options != null).SelectMany(p => p.Options!).ToDictionary(o => o.Key, o => o.Value);
        // Distinct keeps the first occurrence of each tweak in pick order. An empty option map is
        // sent as null, so the request never carries an empty dictionary.
        return new ApplyRequest([.. on.SelectMany(p => p.Changes).Distinct()], QuickOptimisePlanner.ProfileId, options.Count == 0 ? null : options);
    }

    /// <summary>Defaulted options of the currently-ON switches (null when none apply).</summary>
    public IReadOnlyDictionary<TweakId, string>? AllOptions
    {
        get
        {
            // This reads every switch in Picks, not only those passed to Request, so it matches
            // Request only when all switches are on. A TweakId shared by two switches' options
            // throws here too.
            Dictionary<TweakId, string> o = Picks.Where(p => p.IsSwitch && p.Options != null)
                                                 .SelectMany(p => p.Options!).ToDictionary(kv => kv.Key, kv => kv.Value);
            // Null rather than an empty map, the same as Request, so callers can test for null to
            // mean "no defaulted device options".
            return o.Count == 0 ? null : o;
        }
    }
}

/// <summary>
/// Everything <see cref="QuickOptimisePlanner.Plan"/> reads — nothing else. <c>Tweaks</c> is the full
/// catalogue: its entries that are on the allow-list become switches (off-allow-list
/// catalogue entries are not Easy mode's business). <c>Drives</c>/<c>States</c>/<c>DeviceName</c>/
/// <c>ManualDone</c> feed the per-GPU and storage groups; omit them and those groups are simply
/// absent. <c>DrivesUnknown</c>/<c>ManualDone</c> come from <see cref="Probe"/>: a failed
/// probe is never reported as "no drives".
/// </summary>
public sealed record QuickOptimiseInput(
    SystemInfo System,
    IReadOnlyList<ITweak> Tweaks,
    TweakTier Plan,
    IReadOnlyList<DriveFact>? Drives = null,
    IReadOnlyDictionary<TweakId, QuickTweakState>? States = null,
    Func<string, string>? DeviceName = null,
    bool DrivesUnknown = false,
    IReadOnlySet<string>? ManualDone = null);
