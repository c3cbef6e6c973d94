namespace GarteVia.Core.Actions;

/// <summary>Stops and starts Windows services.</summary>
public interface IServiceControl
{
    bool IsRunning(string service);

    /// <summary>Stops the service and waits up to <paramref name="timeout"/>; false when it did not stop.</summary>
    bool Stop(string service, TimeSpan timeout);
    void Start(string service);
}
