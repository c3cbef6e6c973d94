namespace GarteVia.Core.Startup;

/// <summary>Reads boot times from the event log. Never writes.</summary>
public interface IBootTimeReader
{
    /// <summary>
    /// The max value caps how many boots are returned, newest first.
    /// </summary>
    BootReadResult Read(int max);
}
