namespace GarteVia.Core.Engine;

/// <summary>Restarts Windows.</summary>
public interface IRestarter
{
    /// <summary>Null when the restart was accepted, otherwise why it wasn't.</summary>
    string? Restart();
}
