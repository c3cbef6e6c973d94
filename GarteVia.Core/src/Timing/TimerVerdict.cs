/*
 * Three comparison outcomes; Better is zero, so an unset verdict reads Better.
 */
namespace GarteVia.Core.Timing;

public enum TimerVerdict
{
    Better,
    Worse,
    WithinNoise,
}
