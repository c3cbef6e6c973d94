/*
 * Four comparison outcomes; Better is zero, so an unset verdict reads Better, not NotComparable.
 */
namespace GarteVia.Core.NetworkTests;

public enum PingVerdict
{
    Better,
    Worse,
    WithinNoise,
    NotComparable,
}
