/*
 * Fps is zero, so a tweak with no category set reads as Fps.
 */
namespace GarteVia.Core.Tweaks;

/// <summary>UI grouping for a tweak.</summary>
public enum TweakCategory
{
    Fps,
    InputDelay,
    NetworkPing,
    Internet,
    HighRisk,
    Games,
    Startup,
    FpsLimiter,
    TimerTools,
    General,
    NetworkTools,
    Fixes,
    HardwareTools,
}
