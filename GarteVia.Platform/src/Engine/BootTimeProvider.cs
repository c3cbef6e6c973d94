using GarteVia.Core.Engine;

namespace GarteVia.Platform.Engine;

/// <summary>When Windows last started, from how long it has been running.</summary>
public sealed class BootTimeProvider : IBootTimeProvider
{
    public DateTimeOffset? LastBootUtc => DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
}
