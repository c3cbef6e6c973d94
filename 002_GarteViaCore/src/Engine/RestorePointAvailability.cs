namespace GarteVia.Core.Engine;

/// <summary>Whether a restore point can be made now.</summary>
public enum RestorePointAvailability
{
    Available,
    Disabled,
    NotAvailable,
    Covered,
}
