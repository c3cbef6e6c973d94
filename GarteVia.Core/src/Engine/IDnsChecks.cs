namespace GarteVia.Core.Engine;

/// <summary>Checks that a DNS server answers before the engine points the PC at it.</summary>
public interface IDnsChecks
{
    Task<bool> ServerAnswersAsync(System.Net.IPAddress server, CancellationToken cancellationToken);
    Task<bool> ResolverWorksAsync(CancellationToken cancellationToken);
}
