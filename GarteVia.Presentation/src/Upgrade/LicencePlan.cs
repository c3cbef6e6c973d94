using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Upgrade;

/// <summary>The <see cref="IPlanSource"/> backed by the licence: the paid cards open once a licence at their tier is in
/// force. Listeners are told whenever the licence changes.</summary>
public sealed class LicencePlan : IPlanSource
{
    private readonly IFeatureGate _licence;

    public LicencePlan(IFeatureGate licence)
    {
        ArgumentNullException.ThrowIfNull(licence);
        _licence = licence;
        // Only a licence service can report changes; a bare feature gate gives a fixed plan, so
        // the event is never raised for it.
        if (licence is ILicenceService service)
            service.Changed += (_, _) => PlanChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Listeners hear every licence change, not only those that move the tier, so they should
    /// re-read the plan rather than assume it differs.
    /// </summary>
    public event EventHandler? PlanChanged;

    /// <summary>A tweak is locked while the plan does not cover it.</summary>
    public bool IsLocked(TweakTier tier) => tier > _licence.Tier;

    /// <summary>There is nothing to open or to ask for. Kept, so the plan interface still holds.</summary>
    public void RequestUpgrade(TweakTier tier)
    {
    }
}
