using System.Net;
using GarteVia.Core.Localization;

namespace GarteVia.Core.NetworkTests;

/// <summary>
/// Buffer-bloat: measure latency while the line is idle, then again while
/// downloading and uploading, and say how much worse it gets.
///
/// Buffer-bloat is what makes a connection feel awful even when speed tests
/// look fine: routers hold on to packets instead of dropping them, so every
/// byte sent afterwards has to wait in line. A decent line stays fast while
/// busy; a broken one does not.
///
/// The load runs at speeds we cannot know in advance, so nothing here
/// assumes a size in bytes. Each phase sends a fixed number of pings and
/// divides the bytes the load moved by the time that took.
/// </summary>
public static class BufferbloatTest
{
    /// <summary>Every phase takes twenty pings, so the three numbers can be
    /// compared.</summary>
    public const int PingsPerPhase = 20;

    public static Task<BufferbloatResult> RunAsync(
        IPinger pinger, ILoadGenerator load, IPAddress target,
        TimeSpan interval, TimeProvider time,
        IProgress<string>? progress, CancellationToken cancellationToken)
        => RunAsync(pinger, load, target, interval, time,
            BufferbloatLimits.Default, progress, cancellationToken);

    public static async Task<BufferbloatResult> RunAsync(
        IPinger pinger, ILoadGenerator load, IPAddress target,
        TimeSpan interval, TimeProvider time,
        BufferbloatLimits limits,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pinger);
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(limits);

        var run = new Run(pinger, target, interval, time, limits.StopWait,
            progress);

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        var token = stop.Token;

        // Started on the pool so the caller's await returns as soon as the time limit wins, not
        // when the measurement finishes.
        var measuring = Task.Run(() => run.MeasureAsync(load, token),
            CancellationToken.None);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);

        // The limit token is cancelled right after the race so the losing delay does not keep a
        // timer alive; it is separate from stop so ending the delay never stops the measurement.
        var first = await Task.WhenAny(measuring,
            Task.Delay(limits.Total, time, limit.Token))
            .ConfigureAwait(false);

        await limit.CancelAsync().ConfigureAwait(false);

        if (first == measuring)
        {
            return await measuring.ConfigureAwait(false);
        }

        // Time is what ended this: stop reporting, ask the measurement to
        // stop, and keep its late failure from going unobserved.
        run.Close();
        // Cancelling stop is only a request; the measurement is not awaited, because a load that
        // ignores cancellation could hold the caller past the limit.
        await stop.CancelAsync().ConfigureAwait(false);
        Observe(measuring);

        // A caller's own cancellation wins over the timed-out result, even though both end the
        // same race.
        cancellationToken.ThrowIfCancellationRequested();
        // Only the counters survive a timeout; the medians of a partial phase are never returned.
        return new BufferbloatResult(null, null, null, run.Sent, run.Lost)
        {
            Problem = BufferbloatProblem.TimedOut
        };
    }

    /// <summary>
    /// Reads the exception of a task that is left behind, so its failure
    /// is never reported as unobserved.
    /// </summary>
    private static void Observe(Task task)
    {
        // Touching t.Exception marks the failure as observed; cancellation and success need no
        // continuation, so they are filtered out.
        task.ContinueWith(t => t.Exception!,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion |
            TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// A bound on a WAIT. Deliberately NOT a fixed delay: it returns as
    /// soon as the task does, and never later than the bound, so a fast run
    /// stays fast and only an abandoned load waits this long for us.
    /// </summary>
    private static async Task WaitAtMostAsync(
        Task task, TimeSpan limit, TimeProvider time)
    {
        // A task that already finished needs no timer at all.
        if (task.IsCompleted)
        {
            return;
        }

        using var timer = new CancellationTokenSource();

        await Task.WhenAny(task, Task.Delay(limit, time, timer.Token))
            .ConfigureAwait(false);

        // Cancels the delay when the task wins, so no timer outlives the wait.
        await timer.CancelAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Sorts the caller's list in place. Example: 3, 9, 5, 7 sorts to 3, 5, 7, 9 and gives (5 + 7)
    /// / 2 = 6; an empty list gives null rather than a number.
    /// </summary>
    private static double? Median(List<double> samples)
    {
        if (samples.Count == 0)
        {
            return null;
        }

        samples.Sort();

        var middle = samples.Count / 2;

        return samples.Count % 2 == 1
            ? samples[middle]
            : (samples[middle - 1] + samples[middle]) / 2.0;
    }

    private sealed class Run
    {
        private readonly IPinger _pinger;
        private readonly IPAddress _target;
        private readonly TimeSpan _interval;
        private readonly TimeProvider _time;
        private readonly TimeSpan _stopWait;
        private readonly IProgress<string>? _progress;
        private readonly Lock _gate = new();
        private bool _closed;
        private int _sent;
        private int _lost;

        public Run(IPinger pinger, IPAddress target, TimeSpan interval,
            TimeProvider time, TimeSpan stopWait, IProgress<string>? progress)
        {
            _pinger = pinger;
            _target = target;
            _interval = interval;
            _time = time;
            _stopWait = stopWait;
            _progress = progress;
        }

        /// <summary>
        /// Read with Volatile because the timed-out path reads these from another thread while
        /// pings may still be counting.
        /// </summary>
        public int Sent => Volatile.Read(ref _sent);

        public int Lost => Volatile.Read(ref _lost);

        /// <summary>Called by the waiter the instant it stops waiting, so
        /// that whatever still happens on the other thread cannot be
        /// reported over a result the dialog no longer listens for.</summary>
        public void Close()
        {
            lock (_gate)
            {
                _closed = true;
            }
        }

        public async Task<BufferbloatResult> MeasureAsync(
            ILoadGenerator load, CancellationToken cancellationToken)
        {
            var idle = await PhaseAsync(Loc.T("Measuring ping with nothing running…"), null, cancellationToken)
                .ConfigureAwait(false);

            // With no idle answers there is nothing to compare against, so the loaded phases are
            // skipped.
            if (idle.MedianMs is null)
            {
                return new BufferbloatResult(null, null, null,
                    Sent, Lost);
            }

            var down = await PhaseAsync(Loc.T("Measuring ping while downloading…"), load.DownloadUntilCancelledAsync, cancellationToken)
                .ConfigureAwait(false);

            // A download that moved no bytes means the load never ran, so its ping median would
            // describe an idle line.
            if (!down.Loaded)
            {
                return new BufferbloatResult(idle.MedianMs, null, null, Sent,
                    Lost)
                {
                    Problem = BufferbloatProblem.NoTraffic
                };
            }

            var up = await PhaseAsync(Loc.T("Measuring ping while uploading…"), load.UploadUntilCancelledAsync, cancellationToken)
                .ConfigureAwait(false);

            return up.Loaded
                ? new BufferbloatResult(idle.MedianMs, down.MedianMs, up.MedianMs,
                    Sent, Lost)
                {
                    DownloadMbps = down.Mbps,
                    UploadMbps = up.Mbps
                }
                : new BufferbloatResult(idle.MedianMs, down.MedianMs, null, Sent, Lost)
                {
                    DownloadMbps = down.Mbps,
                    Problem = BufferbloatProblem.NoTraffic
                };
        }

        /// <summary>
        /// Checking _closed under the same lock as Close guarantees no message is sent after Close
        /// returns.
        /// </summary>
        private void Report(string what)
        {
            lock (_gate)
            {
                if (!_closed)
                {
                    _progress?.Report(what);
                }
            }
        }

        private async Task<(double? MedianMs, double? Mbps, bool Loaded)> PhaseAsync(
            string what,
            Func<ByteCounter, CancellationToken, Task>? traffic,
            CancellationToken cancellationToken)
        {
            // Checked before reporting so a cancelled run never announces a phase it will not
            // measure.
            cancellationToken.ThrowIfCancellationRequested();

            Report(what);

            using var stop = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);

            var token = stop.Token;
            var counted = new ByteCounter();
            var started = _time.GetTimestamp();

            // Run, NOT StartNew – StartNew treats an async lambda as a
            // Task<Task> and hands back the outer task, which completes the
            // moment the lambda first awaits.
            var running = traffic is null
                ? Task.CompletedTask
                : Task.Run(() => traffic(counted, token),
                    CancellationToken.None);

            if (traffic is not null)
            {
                // The bounded wait below does not observe a failure, so
                // nothing else ever would.
                Observe(running);
            }

            var samples = new List<double>();

            double seconds = 0;

            try
            {
                for (var i = 0; i < BufferbloatTest.PingsPerPhase; i++)
                {
                    // Each ping takes at most two seconds, so a phase lasts at least twenty pings'
                    // worth of time plus the interval.
                    cancellationToken.ThrowIfCancellationRequested();

                    var sample = await _pinger.PingAsync(_target,
                        TimeSpan.FromSeconds(2),
                        cancellationToken)
                        .ConfigureAwait(false);

                    // Counted after the ping returns, so a ping cut off by cancellation is counted
                    // neither as sent nor as lost.
                    Interlocked.Increment(ref _sent);

                    if (sample is { } ms)
                    {
                        samples.Add(ms);
                    }
                    else
                    {
                        Interlocked.Increment(ref _lost);
                    }

                    if (_interval > TimeSpan.Zero)
                    {
                        await Task.Delay(_interval, _time, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }

                // Measured only when all pings finished; after a throw seconds stays 0 and no
                // speed is computed.
                seconds = _time.GetElapsedTime(started).TotalSeconds;
            }
            finally
            {
                // The load is stopped on every exit, including cancellation, so it never runs into
                // the next phase.
                await stop.CancelAsync().ConfigureAwait(false);

                // Waits at most _stopWait for the load to wind down, so late bytes are included
                // without letting a stuck load hang the phase.
                await BufferbloatTest.WaitAtMostAsync(running, _stopWait, _time)
                    .ConfigureAwait(false);
            }

            var bytes = counted.Total;

            // Bytes over wall time in megabits. Example: 25,000,000 bytes in 10 s gives 25e6 × 8 /
            // 10 / 1e6 = 20 Mbps.
            double? mbps = traffic is null || bytes <= 0 || seconds <= 0
                ? null
                : bytes * 8.0 / seconds / 1_000_000.0;

            // Loaded reports whether any bytes moved, independent of whether a speed could be
            // computed.
            return (Median(samples), mbps, bytes > 0);
        }
    }
}
