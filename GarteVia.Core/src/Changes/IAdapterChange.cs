namespace GarteVia.Core.Changes;

/// <summary>A change to a network adapter, which takes effect only once the adapter restarts.</summary>
public interface IAdapterChange
{
    Guid Adapter { get; }
}
