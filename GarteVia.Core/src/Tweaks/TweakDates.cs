/*
 * Holds two fixed calendar days as static read-only DateOnly values.
 */
namespace GarteVia.Core.Tweaks;

public static class TweakDates
{
    public static readonly DateOnly FirstRelease = new(2026, 6, 1);

    public static readonly DateOnly NewSince = new(2026, 10, 1);
}
