namespace GarteVia.Core.Hardware;

/// <summary>How a hardware tip reads.</summary>
public enum HardwareTipKind
{
    Good,
    Ok,
    Info,
    Action,
    Warning,
}
