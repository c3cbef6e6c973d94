namespace GarteVia.Core.Timing;

/// <summary>
/// Times Sleep(1) a number of times and reads the timer resolution; it never changes the timer itself.
/// </summary>
public static class TimerPrecisionTest
{
    /// <param name="progress">Called after each sample with the count so far and that sample.</param>
    public static Task<TimerTestResult> RunAsync(ISleepProbe probe, ITimerResolution timer, TimeProvider? time = null,
                                                 int samples = 500, string tag = "Test",
                                                 IProgress<(int Done, double LastMs)>? progress = null,
                                                 CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(timer);
        var clock = time ?? TimeProvider.System;
        return Task.Run(() =>
        {
            var taken = new List<double>(samples);
            for (int i = 0; i < samples; i++)
            {
                // Checked per sample, so a cancel ends the run without a result.
                cancellationToken.ThrowIfCancellationRequested();
                taken.Add(probe.SleepOnce());
                progress?.Report((i + 1, taken[^1]));
            }
            return new TimerTestResult(clock.GetUtcNow(), tag, timer.Query()?.CurrentMs, taken);
        }, cancellationToken);
    }
}
