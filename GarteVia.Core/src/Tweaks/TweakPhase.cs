/*
 * PowerPlan 0 sorts before Boot 90; the gaps leave room for phases between them.
 */
namespace GarteVia.Core.Tweaks;

/// <summary>The operation order.</summary>
public enum TweakPhase
{
    PowerPlan = 0,
    PowerSettings = 10,
    Default = 50,
    NetworkInterrupting = 80,
    Boot = 90,
}
