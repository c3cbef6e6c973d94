namespace GarteVia.Core.Machine;

/// <summary>Changes devices.</summary>
public interface IDeviceWriter
{
    /// <summary>Enables or disables the device; false when Windows refused.</summary>
    bool SetEnabled(string instanceId, bool enabled);

    /// <summary>Lets Windows power the device down, or not; false when Windows refused.</summary>
    bool WritePowerSaving(string instanceName, bool enabled);
}
