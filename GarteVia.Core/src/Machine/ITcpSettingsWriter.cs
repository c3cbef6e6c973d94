/*
 * Sets the TCP auto-tuning level and receive-side scaling, the two values ITcpSettingsReader reads
 * back.
 */
namespace GarteVia.Core.Machine;

/// <summary>Writes TCP settings.</summary>
public interface ITcpSettingsWriter
{
    void SetAutoTuningLevel(string level);
    void SetReceiveSideScaling(bool enabled);
}
