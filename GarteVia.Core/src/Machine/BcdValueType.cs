namespace GarteVia.Core.Machine;

/// <summary>How a BCD element stores its value.</summary>
public enum BcdValueType
{
    Boolean,
    Integer,
}
