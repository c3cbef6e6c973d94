namespace GarteVia.Core.Updates;

/// <summary>Gets the update feed.</summary>
public interface IUpdateFeed
{
    /// <summary>
    /// Returns the raw bytes, so they can be checked before they are parsed.
    /// </summary>
    Task<byte[]> FetchAsync(CancellationToken cancellationToken);
}
