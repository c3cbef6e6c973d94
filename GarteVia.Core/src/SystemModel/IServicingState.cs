namespace GarteVia.Core.SystemModel;

/// <summary>Whether an interruption is already in progress.</summary>
public interface IServicingState
{
    /// <summary>
    /// When true, changes should wait until after a restart.
    /// </summary>
    bool RebootPending { get; }
    /// <summary>
    /// When true, another installer is running and changes should wait.
    /// </summary>
    bool InstallerBusy { get; }
}
