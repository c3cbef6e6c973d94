namespace GarteVia.Core.Debloat;

/// <summary>What else starts with Windows besides the startup programs.</summary>
public interface IAutorunSources
{
    /// <summary>Scheduled tasks that run when someone signs in.</summary>
    IReadOnlyList<OtherAutorun> LogonTasks();

    /// <summary>Services set to start automatically.</summary>
    IReadOnlyList<OtherAutorun> AutoStartServices();
}
