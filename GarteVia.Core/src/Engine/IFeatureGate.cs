using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>The plan this install runs on, which decides what the engine may do.</summary>
public interface IFeatureGate
{
    TweakTier Tier { get; }
}
