using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Keeps blocking work off the window's thread.
/// </summary>
/// <remarks>
/// The work moves to the thread pool, is named on the <see cref="UiActivity"/> board while it runs, and
/// the caller can put a limit on how long it waits for it.
/// </remarks>
public static class Background
{
    /// <summary>Run a reading: what devices are there, what is selected, what is licensed.</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Run a scan: which controls and which apps the system interface tells us about.</summary>
    public static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Run <paramref name="work"/> away from the calling thread, and stop waiting for it after
    /// <paramref name="timeout"/>. The work is not stopped: it carries on where it is and leaves the
    /// board when it ends.
    /// </summary>
    /// <param name="what">What is being read, for the board and for the words shown to the person.</param>
    /// <param name="timeout">How long to wait. <c>null</c> waits as a bare <c>Task.Run</c> always did.</param>
    /// <exception cref="TimeoutException">
    /// <paramref name="work"/> has not finished in time.
    /// </exception>
    public static async Task<T> RunAsync<T>(string what, Func<CancellationToken, Task<T>> work, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Checked here so a null shows up at the call, not later inside the thread pool.
        ArgumentNullException.ThrowIfNull(work);

        // The running-step board is counted here, inside the callback, because the callback is what
        // the thread pool actually runs: counting around Task.Run() would say a step was running from
        // the moment it was queued.
        var observed = Task.Run(async () =>
        {
            using var _ = UiActivity.Begin(what);
            // The entry leaves the board when the work ends, even if it throws, because the using
            // disposes it on every path.
            return await work(cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

        // WaitAsync stops only this wait: on timeout it throws TimeoutException while the work
        // keeps running and stays on the board. The token is passed to Task.Run and the work too,
        // so cancelling before the work starts means it never runs.
        return timeout is null ? await observed : await observed.WaitAsync(timeout.Value, cancellationToken);
    }

    /// <inheritdoc cref="RunAsync{T}(string, Func{CancellationToken, Task{T}}, TimeSpan?, CancellationToken)"/>
    public static Task<T> RunAsync<T>(string what, Func<T> work, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        // work() runs inside the pool callback, so a synchronous read is still kept off the
        // caller's thread; its exception reaches the caller through the task.
        return RunAsync(what, _ => Task.FromResult(work()), timeout, cancellationToken);
    }

    /// <inheritdoc cref="RunAsync{T}(string, Func{CancellationToken, Task{T}}, TimeSpan?, CancellationToken)"/>
    public static Task RunAsync(string what, Action work, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        return RunAsync(what, _ =>
        {
            work();
            // The value only fits the generic overload; it is thrown away by returning the result
            // as a plain Task.
            return Task.FromResult(true);
        }, timeout, cancellationToken);
    }

    /// <summary>What to put on a card that stopped waiting.</summary>
    public static string TimeoutText(string what, TimeSpan timeout) => Loc.T(
        (long)Math.Round(timeout.TotalSeconds),
        $"{what} took longer than {timeout.TotalSeconds:0} second, so Combo's Tweaks stopped waiting. Press Refresh to try again.",
        $"{what} took longer than {timeout.TotalSeconds:0} seconds, so Combo's Tweaks stopped waiting. Press Refresh to try again.");
}
