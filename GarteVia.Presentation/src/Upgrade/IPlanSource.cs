using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Upgrade;

/// <summary>Whether a higher tier is an upgrade to buy, and how to ask.</summary>
public interface IPlanSource
{
    /// <summary>True when a tweak of that tier is locked.</summary>
    bool IsLocked(TweakTier tier);

    /// <summary>Raised when the plan changes.</summary>
    event EventHandler PlanChanged;

    /// <summary>Asks for the upgrade to that tier.</summary>
    void RequestUpgrade(TweakTier tier);
}
