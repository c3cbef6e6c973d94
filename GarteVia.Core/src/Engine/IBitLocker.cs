namespace GarteVia.Core.Engine;

/// <summary>BitLocker on the system drive, paused around boot-setting changes.</summary>
public interface IBitLocker
{
    BitLockerVolume Read();

    /// <summary>Null on success, otherwise why it failed.</summary>
    string? SuspendForOneRestart();

    /// <summary>Null on success, otherwise why it failed.</summary>
    string? Resume();
}
