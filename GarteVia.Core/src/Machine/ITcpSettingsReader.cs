namespace GarteVia.Core.Machine;

/// <summary>Reads TCP settings. Never writes.</summary>
public interface ITcpSettingsReader
{
    /// <summary>
    /// Returns the level as text, in the same form SetAutoTuningLevel takes.
    /// </summary>
    string ReadAutoTuningLevel();
    /// <summary>True if receive-side scaling is on, false if off, null when it cannot be read.</summary>
    bool? ReadReceiveSideScaling();
}
