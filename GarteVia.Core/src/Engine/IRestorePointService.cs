namespace GarteVia.Core.Engine;

/// <summary>System Restore, as the engine uses it.</summary>
public interface IRestorePointService
{
    RestorePointAvailability GetAvailability();
    long? NewestSequenceNumber();
    DateTimeOffset? NewestCreatedUtc();
    bool TryEnableProtection();
    void Create(string description);
}
