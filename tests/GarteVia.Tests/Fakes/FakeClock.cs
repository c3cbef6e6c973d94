namespace GarteVia.Tests.Fakes;

/// <summary>A clock that only moves when the test moves it.</summary>
public sealed class FakeClock : TimeProvider
{
    private long _ticks;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public override long GetTimestamp() => _ticks;

    public override DateTimeOffset GetUtcNow() => DateTimeOffset.UnixEpoch.AddTicks(_ticks);

    public void Advance(TimeSpan by) => _ticks += by.Ticks;

    /// <summary>A clock that reads <paramref name="now"/>.</summary>
    public static FakeClock At(DateTimeOffset now)
    {
        var clock = new FakeClock();
        clock.Advance(now - DateTimeOffset.UnixEpoch);
        return clock;
    }
}
