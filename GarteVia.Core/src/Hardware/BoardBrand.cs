namespace GarteVia.Core.Hardware;

/// <summary>Who made the motherboard.</summary>
public enum BoardBrand
{
    Unknown,
    Asus,
    Msi,
    Gigabyte,
    AsRock,
    Dell,
    Hp,
    Lenovo,
}
