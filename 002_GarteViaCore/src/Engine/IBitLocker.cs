namespace GarteVia.Core.Engine;

/// <summary>BitLocker on the system drive, paused around boot-setting changes.</summary>
public interface IBitLocker
{
    string SuspendForOneRestart();
    string Resume();
}
