namespace GarteVia.Core.Engine;

/// <summary>Restarts Windows.</summary>
public interface IRestarter
{
}
