/*
 * Supplies a ThermalSample per Sample call; the using placed after the namespace resolves
 * Abstractions relative to the enclosing namespaces.
 */
namespace GarteVia.Core.Measure;
using Abstractions;

public interface IThermalProbe
{
    ThermalSample Sample();
}
