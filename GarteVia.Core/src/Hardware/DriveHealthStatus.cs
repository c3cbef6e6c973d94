namespace GarteVia.Core.Hardware;

/// <summary>What Windows reports of a drive's health.</summary>
public enum DriveHealthStatus
{
    Unknown,
    Healthy,
    Warning,
    Unhealthy,
}
