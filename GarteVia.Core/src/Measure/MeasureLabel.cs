/*
 * Two labels for a measurement; Before is zero, so an unset label reads Before.
 */
namespace GarteVia.Core.Measure;

public enum MeasureLabel
{
    Before,
    After,
}
