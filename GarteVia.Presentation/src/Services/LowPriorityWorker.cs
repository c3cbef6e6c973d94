using System.Collections.Concurrent;
using System.Threading;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Runs quiet checks off the UI thread, one at a time, and lets them give up.
/// </summary>
/// <remarks>
/// <para>
/// One below-normal-priority thread serialises the checks instead of running them all at once
/// on the thread pool. A check that takes longer than its timeout is abandoned, and the next one
/// starts on a fresh thread.
/// </para>
/// </remarks>
public sealed class LowPriorityWorker : IDisposable
{
    /// <summary>
    /// How long an idle thread is kept before it exits. An abandoned runner is not idle: it
    /// survives in any case until its own call comes back.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(10);

    private readonly string _name;
    private readonly BlockingCollection<Item> _queue = new();
    private readonly Lock _gate = new();
    private Runner? _runner;

    public LowPriorityWorker(string name = "Combo's Tweaks checks") => _name = name;

    internal Thread? CurrentThread
    {
        get { lock (_gate) return _runner?.Thread; }
    }

    /// <summary>
    /// A single application-wide worker, for the tools that don't need their own.
    /// </summary>
    public static LowPriorityWorker Shared { get; } = new();

    /// <summary>
    /// Runs <paramref name="work"/> on the background thread, ordered after whatever is already
    /// queued.
    /// </summary>
    /// <remarks>
    /// <paramref name="timeout"/> returns the caller even while <paramref name="work"/> is still
    /// running. A call can stall where no token is consulted, and an unbounded wait there would
    /// hold up everything queued behind it. The abandoned call finishes on its own.
    ///
    /// The abandoned runner's thread is retired at the same time: the next item starts on a
    /// fresh one rather than behind the thing that already failed to return.
    /// </remarks>
    public Task<T> RunAsync<T>(string what, Func<T> work, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Continuations run asynchronously so the awaiting caller never resumes on this worker
        // thread and occupies it.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var item = new Item(what, () =>
        {
            using var activity = UiActivity.Begin(what);
            try { done.TrySetResult(work()); }
            catch (OperationCanceledException ex) { done.TrySetCanceled(ex.CancellationToken); }
            catch (Exception ex) { done.TrySetException(ex); }
        });
        _queue.Add(item);
        EnsureRunner();

        return timeout is null ? done.Task : WithTimeoutAsync(done.Task, item, timeout.Value);
    }

    /// <summary>
    /// Waits at most <paramref name="timeout"/>. On a timeout, the abandoned task's later
    /// exception is still observed, so it is never reported as an unobserved exception.
    /// </summary>
    private async Task<T> WithTimeoutAsync<T>(Task<T> task, Item item, TimeSpan timeout)
    {
        try
        {
            return await task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Observes only a later fault; a later result or cancel is simply dropped.
            task.ContinueWith(static t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
            Abandon(item);
            throw;
        }
    }

    /// <summary>
    /// Lets go of the thread a timed-out call is running on. Its own call may still return
    /// later, at which point the result goes nowhere; the point is that nothing queued behind it
    /// is waiting for that now.
    /// </summary>
    private void Abandon(Item item)
    {
        item.Skip = true;
        lock (_gate)
        {
            Runner? runner = _runner;
            // Only a runner in the middle of this item is retired. If the timed-out item is still
            // queued, Skip alone keeps it from running and the current runner goes on.
            if (runner is { Busy: true } && ReferenceEquals(runner.Current, item))
            {
                runner.Abandoned = true;
                _runner = null;
            }
        }
        EnsureRunner();
    }

    private void EnsureRunner()
    {
        lock (_gate)
        {
            // A null runner here means none is alive for this queue. Nothing starts after Dispose
            // or with an empty queue.
            if (_runner is not null || _queue.IsAddingCompleted || _queue.Count == 0)
                return;

            var runner = new Runner();
            runner.Thread = new Thread(() => Loop(runner))
            {
                IsBackground = true,
                Name = _name,
                Priority = ThreadPriority.BelowNormal,
            };
            _runner = runner;
            runner.Thread.Start();
        }
    }

    private void Loop(Runner runner)
    {
        while (!runner.Abandoned)
        {
            Item item;
            try
            {
                if (!_queue.TryTake(out item, IdleTimeout))
                {
                    // Idle: look again under the lock, because an item can arrive between the
                    // timeout and here, and exiting while one is queued would strand it until
                    // someone else happened to call RunAsync.
                    lock (_gate)
                    {
                        // Retried only by this runner and only if it was not abandoned meanwhile;
                        // a retired runner must not take more items.
                        if (_queue.Count > 0 && !runner.Abandoned)
                            continue;
                        // An abandoned runner has already been replaced, so it must not clear the
                        // new runner's slot.
                        if (ReferenceEquals(_runner, runner))
                            _runner = null;
                        return;
                    }
                }
            }
            catch (ObjectDisposedException) { return; }

            // Items whose caller already timed out are dropped without running.
            if (item.Skip)
                continue;

            runner.Current = item;
            runner.Busy = true;
            item.Run();
            // An abandoned runner's work finishes for no one; handing it the next item too
            // would hold that one hostage to the very thing that timed out.
            runner.Busy = false;
            runner.Current = null;
        }
    }

    public void Dispose() => _queue.CompleteAdding();

    private sealed class Runner
    {
        public volatile bool Busy;
        public volatile bool Abandoned;
        public volatile Item? Current;
        public Thread? Thread { get; set; }
    }

    private sealed class Item(string what, Action run)
    {
        public string What { get; } = what;
        public Action Run { get; } = run;
        public volatile bool Skip;
    }
}
