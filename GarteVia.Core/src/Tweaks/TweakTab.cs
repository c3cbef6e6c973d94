/*
 * Names run in prefix groups; None is zero, so default(TweakTab) is None, and values follow
 * declaration order, so inserting a member renumbers every later one.
 */
namespace GarteVia.Core.Tweaks;

/// <summary>The window's tab ids.</summary>
public enum TweakTab
{
    None,
    GeneralCore,
    GeneralPower,
    GeneralPrivacy,
    GeneralQualityOfLife,
    GeneralApps,
    GeneralPowerPlan,
    HardwareGpu,
    HardwarePotato,
    HardwareCpu,
    HardwareRam,
    HardwarePeripherals,
    HardwareStorage,
    AdvancedSecurity,
    AdvancedMsi,
    AdvancedTimer,
    AdvancedExperimental,
    NetworkTweaks,
    NetworkAdapter,
    DebloatServices,
}
