namespace GarteVia.Core.Engine;

/// <summary>When Windows last started.</summary>
public interface IBootTimeProvider
{
    DateTimeOffset? LastBootUtc { get; }
}
