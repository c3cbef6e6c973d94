/*
 * Machine shape; Unknown is zero, the value when nothing was set.
 */
namespace GarteVia.Core.SystemModel;

public enum FormFactor
{
    Unknown,
    Desktop,
    Laptop,
}
