namespace GarteVia.Core.Engine;

/// <summary>Lets one engine run at a time across processes.</summary>
public interface IEngineLock
{
    /// <summary>The held lock, or null when another run holds it.</summary>
    IDisposable? TryAcquire();
}
