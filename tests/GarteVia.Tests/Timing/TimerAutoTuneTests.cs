/*
 * Checks the timer statistics and the auto-tune loop, which tries each requested value on a fake
 * timer and keeps the steadiest one.
 */
using GarteVia.Core.Timing;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Timing;

public class TimerAutoTuneTests
{
    [Fact]
    public void Statistics_read_average_extremes_and_jitter()
    {
        var stats = TimerStatistics.From([1, 2, 1.5]);

        // Jitter 0.75 matches the mean change between successive readings: (|2 − 1| + |1.5 − 2|) /
        // 2.
        Assert.Equal((3, 1.5, 1, 2, 0.75), (stats.Count, stats.Average, stats.Best, stats.Worst, stats.Jitter));
    }

    [Fact]
    public async Task The_steadiest_accepted_value_wins_and_the_timer_is_let_go()
    {
        // 0.500 is quicker on average but jumps about; 0.510 is refused.
        var timer = new FakeTimer(new() { [0.500] = [1.0, 1.1], [0.507] = [1.1] });

        var result = await TimerAutoTune.RunAsync(timer, timer, 10, null, [0.500, 0.507, 0.510], CancellationToken.None);

        Assert.Equal([0.500, 0.507], result.Rows.Select(r => r.RequestedMs));
        Assert.Equal(0.507, result.Best!.RequestedMs);
        // A null Requested shows the timer request was released after the run.
        Assert.Null(timer.Requested);
    }
}
