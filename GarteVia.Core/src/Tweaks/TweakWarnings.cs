/*
 * Warnings combine as bits; for example, AntiCheat | LaptopBattery is 1 + 8 = 9.
 */
namespace GarteVia.Core.Tweaks;

[Flags]
public enum TweakWarnings
{
    None = 0,
    AntiCheat = 1 << 0,
    Security = 1 << 1,
    RedoAfterDriverUpdate = 1 << 2,
    LaptopBattery = 1 << 3,
}
