using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Measures how long the window has been failing to respond,
/// and what it was doing when it stopped.
/// </summary>
/// <remarks>
/// <para>
/// The watchdog runs on its own thread and posts a probe to the UI thread. It only
/// <i>reports</i>: it logs how long the window was silent, how much processor time the app
/// used meanwhile, and the UI thread's stack.
/// </para>
/// </remarks>
public sealed class FreezeWatchdog : IDisposable
{
    /// <summary>
    /// How long the window may stay silent before it counts as frozen. A freeze is reported
    /// once, and not repeated until the window responds again.
    /// </summary>
    public static readonly TimeSpan DefaultThreshold = TimeSpan.FromSeconds(2);

    private readonly Action<Action> _postToUi;
    private readonly int _uiThreadId;
    private readonly IEngineLog _log;
    private readonly IStackCapture _stacks;
    private readonly TimeSpan _threshold;
    private readonly TimeSpan _poll;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _stop = new();
    private readonly Process _self = Process.GetCurrentProcess();
    private long _postedAt;
    private long _lastTick;
    private TimeSpan _cpuAtPost;
    private TimeSpan _worstLate;
    private int _pending;
    private volatile bool _reported;

    public FreezeWatchdog(
        Action<Action> postToUi, int uiThreadId, IEngineLog log, IStackCapture stacks,
        TimeSpan? threshold = null, TimeSpan? poll = null)
    {
        ArgumentNullException.ThrowIfNull(postToUi);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(stacks);
        _postToUi = postToUi;
        _uiThreadId = uiThreadId;
        _log = log;
        _stacks = stacks;
        _threshold = threshold ?? DefaultThreshold;
        _poll = poll ?? TimeSpan.FromMilliseconds(250);
        _thread = new Thread(Loop)
        {
            IsBackground = true, Name = "UI freeze watchdog", Priority = ThreadPriority.AboveNormal
        };
    }

    public int FreezeCount { get; private set; }

    public void Start() => _thread.Start();

    public void Dispose()
    {
        _stop.Set();
        // Bounded join: a Tick stuck in stack capture must not hold up shutdown for more than two
        // seconds.
        // A Tick still running after that keeps waiting on the stop event, so it is left undisposed.
        if (_thread.IsAlive && !_thread.Join(TimeSpan.FromSeconds(2)))
            return;
        _stop.Dispose();
        _self.Dispose();
    }

    private void Loop()
    {
        // Waiting on the stop event, never Thread.Sleep, so Dispose wakes this immediately
        // instead of hanging for the rest of the poll interval.
        while (!_stop.Wait(_poll))
        {
            // Posting to a UI dispatcher that has shut down throws one of these; the loop ends
            // quietly rather than crashing the process.
            try { Tick(); }
            catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
            {
                return;
            }
        }
    }

    private void Tick()
    {
        long now = Stopwatch.GetTimestamp();
        // How late this thread itself is running. When the whole PC is short of CPU this goes
        // up, and a report citing the window's own processor time would be directly wrong.
        TimeSpan late = _lastTick == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_lastTick, now) - _poll;
        _lastTick = now;

        // Only one probe is in flight at a time: a tick that finds one still pending measures how
        // long it has waited instead of posting another, so a frozen UI queue never fills with
        // beats.
        if (Interlocked.CompareExchange(ref _pending, 1, 0) == 0)
        {
            _cpuAtPost = ProcessorTime();
            _worstLate = TimeSpan.Zero;
            // Written after the processor-time baseline is set and before the post, so Beat never
            // reads a timestamp older than the probe it answers.
            Volatile.Write(ref _postedAt, now);
            _postToUi(Beat);
            return;
        }

        if (late > _worstLate)
            _worstLate = late;

        TimeSpan silent = Stopwatch.GetElapsedTime(Volatile.Read(in _postedAt));
        // Once reported, later ticks stay quiet until Beat clears the flag, so one freeze gives
        // one warning however long it lasts.
        if (silent < _threshold || _reported)
            return;

        _reported = true;
        FreezeCount++;
        // Read before the stack is captured, so the capture itself doesn't count towards it.
        string idle = UiActivity.Describe(DateTimeOffset.UtcNow);
        string cpu = Cause();
        // Captured synchronously, on this thread, so the stack is the one happening now.
        string stack = _stacks.Capture(_uiThreadId);
        _log.Warn(string.Create(CultureInfo.InvariantCulture,
            $"UI freeze: the window hasn't responded for {silent.TotalSeconds:0.0} s; {cpu} Running: {idle}. The stack is taken now, so it may already show the window idle.{Environment.NewLine}UI thread stack:{Environment.NewLine}{stack}"));
    }

    private string Cause()
    {
        // Processor time across the whole process since the probe was posted, all threads
        // included, not only the UI thread.
        TimeSpan burned = ProcessorTime() - _cpuAtPost;
        // Under one second late the distinction says nothing, and reading it as one would let a
        // single hiccup excuse a real freeze written alongside it.
        string whole = _worstLate >= TimeSpan.FromSeconds(1)
            ? string.Create(CultureInfo.InvariantCulture,
                $" The watchdog itself ran {_worstLate.TotalSeconds:0.0} s late, so the whole PC was busy, not just this window.")
            : string.Empty;
        return string.Create(CultureInfo.InvariantCulture,
            $"this app used {burned.TotalSeconds:0.00} s of processor time meanwhile.{whole}");
    }

    /// <summary>
    /// Zero when the figure can't be read, never a thrown one: a watchdog that crashes on a
    /// refused query is no longer watching when the window dies.
    /// </summary>
    private TimeSpan ProcessorTime()
    {
        try
        {
            _self.Refresh();
            return _self.TotalProcessorTime;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception
            or NotSupportedException)
        {
            return TimeSpan.Zero;
        }
    }

    private void Beat()
    {
        TimeSpan silent = Stopwatch.GetElapsedTime(Volatile.Read(in _postedAt));
        // Runs on the UI thread. The freeze-ended line is written only when a freeze was reported,
        // so ordinary beats log nothing.
        if (_reported)
        {
            _log.Info(string.Create(CultureInfo.InvariantCulture,
                $"UI freeze ended: the window responded again after {silent.TotalSeconds:0.0} s; {Cause()}"));
            _reported = false;
        }
        // Cleared last, so the next tick posts a new probe only after this one is fully handled.
        Volatile.Write(ref _pending, 0);
    }
}
