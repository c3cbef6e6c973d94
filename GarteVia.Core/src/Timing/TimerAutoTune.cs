using System.Linq;

namespace GarteVia.Core.Timing;

/// <summary>
/// The result for one tried millisecond value: the requested and reported interval, the measured average and its jitter.
/// <see cref="TuneResult"/> collects all rows together with the winning row.
/// </summary>
public sealed record TuneRow(double RequestedMs, double? ReportedMs, double AverageMs, double JitterMs)
{
    /// <summary>Average + jitter; the smaller the better.</summary>
    public double Score => AverageMs + JitterMs;
}

/// <summary>The rows of all tried values; Best is the row with the smallest score, null if nothing was measured.</summary>
public sealed record TuneResult(IReadOnlyList<TuneRow> Rows, TuneRow? Best);

/// <summary>
/// One tried value with its index and its row; the row is null when the timer refused the value.
/// </summary>
public sealed record TuneStep(int Index, double RequestedMs, TuneRow? Row);

/// <summary>
/// Tries a list of timer values one after another, measures sleep intervals for each and picks the steadiest one.
/// </summary>
public static class TimerAutoTune
{
    /// <summary>The default number of sleep samples per tried value.</summary>
    public const int SamplesPerCandidate = 300;

    /// <summary>
    /// Tries the default <see cref="Candidates"/>.
    /// </summary>
    /// <param name="probe">Measures one sleep interval.</param>
    public static Task<TuneResult> RunAsync(ISleepProbe probe, ITimerResolution timer,
                                            int samplesPerCandidate, IProgress<(int Done, int Total)>? progress,
                                            CancellationToken cancellationToken)
        => RunAsync(probe, timer, samplesPerCandidate, progress, Candidates, cancellationToken);

    /// <summary>Tries the given candidate values.</summary>
    public static Task<TuneResult> RunAsync(ISleepProbe probe, ITimerResolution timer,
                                            int samplesPerCandidate, IProgress<(int Done, int Total)>? progress,
                                            IReadOnlyList<double> candidates, CancellationToken cancellationToken)
        => RunAsync(probe, timer, samplesPerCandidate, progress, candidates, null, cancellationToken);

    /// <summary>
    /// Tries the given candidate values and reports each finished value as a step.
    /// </summary>
    /// <param name="steps">Called once per value; the row is null for values the timer refused.</param>
    public static Task<TuneResult> RunAsync(ISleepProbe probe, ITimerResolution timer,
                                            int samplesPerCandidate, IProgress<(int Done, int Total)>? progress,
                                            IReadOnlyList<double> candidates, IProgress<TuneStep>? steps,
                                            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(timer);
        // Keeps each candidate measurable but bounded: 0 becomes 10 and 9999 becomes 5000.
        samplesPerCandidate = Math.Clamp(samplesPerCandidate, 10, 5000);
        // If the token is already cancelled, the delegate never runs, so the timer is neither
        // requested nor released.
        return Task.Run(() =>
        {
            var rows = new List<TuneRow>();
            // Includes refused candidates, so progress can stall below total. The final report
            // after the loop brings it to total.
            int total = candidates.Count * samplesPerCandidate;
            try
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    double ms = candidates[i];
                    double? actual = timer.Request(ms);
                    // Refused values never enter rows, so they can never be chosen as Best.
                    if (actual is null) { steps?.Report(new TuneStep(i, ms, null)); continue; }   // refused — still reported as a step without a row.
                    var samples = new List<double>(samplesPerCandidate);
                    for (int j = 0; j < samplesPerCandidate; j++)
                    {
                        // Cancellation is checked per sample. The exception leaves the task after
                        // the finally releases the timer, and no result is produced.
                        cancellationToken.ThrowIfCancellationRequested();
                        samples.Add(probe.SleepOnce());
                        // Reports every 30 samples. With 300 per candidate, candidate index 1 at j
                        // = 29 reports 330 of 1200 for four candidates.
                        if ((j + 1) % 30 == 0) progress?.Report((i * samplesPerCandidate + j + 1, total));
                    }
                    var stats = TimerStatistics.From(samples);
                    var row = new TuneRow(ms, actual, stats.Average, stats.Jitter);
                    rows.Add(row);
                    steps?.Report(new TuneStep(i, ms, row));
                }
            }
            finally
            {
                // Always release the timer, whether the run finished, failed or was cancelled.
                timer.Release();
            }
            progress?.Report((total, total));
            // On equal scores the larger requested value wins. Best is null when the list is empty
            // or every value was refused.
            var best = rows.OrderBy(r => r.Score).ThenByDescending(r => r.RequestedMs).FirstOrDefault();
            return new TuneResult(rows, best);
        }, cancellationToken);
    }

    /// <summary>
    /// The default values tried by the auto‑tune, in milliseconds.
    /// </summary>
    public static IReadOnlyList<double> Candidates { get; } = [0.500, 0.504, 0.507, 0.510];

    /// <summary>
    /// The preset values offered for the timer, in milliseconds — a table separate from <see cref="Candidates"/>.
    /// </summary>
    public static IReadOnlyList<double> Presets { get; } = [0.500, 0.501, 0.503, 0.504, 0.506, 0.507];
}
