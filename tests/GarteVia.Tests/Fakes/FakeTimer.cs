using GarteVia.Core.Timing;

namespace GarteVia.Tests.Fakes;

/// <summary>A Windows timer whose Sleep(1) takes, at each requested value, the times the test gives, in turn.</summary>
public sealed class FakeTimer(Dictionary<double, double[]> sleeps) : ITimerResolution, ISleepProbe
{
    private int _taken;

    public double? Requested { get; private set; }

    public TimerResolutionInfo Query() => new(15.625, 0.5, Requested ?? 15.625);

    /// <summary>Refuses every value the test gave no sleeps for.</summary>
    public double? Request(double milliseconds)
    {
        Requested = sleeps.ContainsKey(milliseconds) ? milliseconds : null;
        _taken = 0;
        return Requested;
    }

    public void Release() => Requested = null;

    public double SleepOnce()
    {
        var times = sleeps[Requested ?? 0];
        return times[_taken++ % times.Length];
    }
}
