namespace GarteVia.Core.Engine;

/// <summary>Where the engine and the services beside it write their log lines.</summary>
public interface IEngineLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}
