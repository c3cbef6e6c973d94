namespace GarteVia.Core.Engine;

/// <summary>Whether a restore point can be made now.</summary>
public enum RestorePointAvailability
{
    Available,

    /// <summary>Turned off by policy.</summary>
    Disabled,

    /// <summary>System Restore isn't there (Safe Mode, Sandbox, this edition).</summary>
    NotAvailable,

    /// <summary>System Protection is off for the system drive.</summary>
    Covered,
}
