namespace GarteVia.Core.Engine;

/// <summary>The restore points on the machine.</summary>
public interface IRestorePointCatalog
{
    IReadOnlyList<RestorePointInfo> List();
    bool Delete(long sequence);
    bool ScheduleRestore(long sequence);
}
