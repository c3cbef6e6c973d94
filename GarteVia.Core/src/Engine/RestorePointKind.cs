namespace GarteVia.Core.Engine;

/// <summary>Who made a restore point.</summary>
public enum RestorePointKind
{
    GarteVia,
    System,
    Other,
}
