namespace GarteVia.Core.Engine;

/// <summary>How a restart request ended.</summary>
public enum RestartStatus
{
    Restarting,
    Busy,
    Cancelled,
    Failed,
}
