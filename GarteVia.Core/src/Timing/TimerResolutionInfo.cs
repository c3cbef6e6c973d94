using System.Globalization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Timing;

/// <summary>
/// A snapshot of the system timer resolution.
/// </summary>
/// <param name="CoarsestMs">The coarsest system timer resolution in milliseconds.</param>
/// <param name="FinestMs">The finest system timer resolution in milliseconds.</param>
/// <param name="CurrentMs">The currently active system timer resolution in milliseconds.</param>
public sealed record TimerResolutionInfo(double CoarsestMs, double FinestMs, double CurrentMs)
{
    /// <summary>One‑line description of the current state.</summary>
    public string Summary => Loc.T($"Current {Ms(CurrentMs)} · finest possible {Ms(FinestMs)} · default {Ms(CoarsestMs)}");

    /// <summary>“0.5 ms” or “15.625 ms”: up to three decimals, with at least one from 1 ms on.</summary>
    public static string Ms(double ms) => ms.ToString(ms < 1 ? "0.###" : "0.0##", CultureInfo.InvariantCulture) + " ms";
}
