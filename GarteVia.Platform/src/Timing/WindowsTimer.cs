using System.Diagnostics;
using System.Runtime.InteropServices;
using GarteVia.Core.Timing;

namespace GarteVia.Platform.Timing;

/// <summary>
/// The system timer through ntdll, in the 100 ns units it counts in, and the whole time of one
/// <c>Sleep(1)</c> timed with the stopwatch.
/// </summary>
public sealed partial class WindowsTimer : ITimerResolution, ISleepProbe
{
    /// <summary>ProcessPowerThrottling in SetProcessInformation's class list.</summary>
    private const int ProcessPowerThrottling = 4;
    /// <summary>
    /// PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION: without it Windows 11 ignores the request
    /// of a process with no visible window, such as the tray hold.
    /// </summary>
    private const uint IgnoreTimerResolution = 0x4;

    /// <summary>The last resolution asked for, in 100 ns units; 0 while nothing is held.</summary>
    private uint _held;

    private struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [LibraryImport("ntdll.dll")]
    private static partial int NtQueryTimerResolution(out uint coarsest, out uint finest, out uint current);

    [LibraryImport("ntdll.dll")]
    private static partial int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint current);

    [LibraryImport("kernel32.dll")]
    private static partial nint GetCurrentProcess();

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetProcessInformation(nint process, int informationClass, ref PowerThrottlingState information, uint size);

    public TimerResolutionInfo Query()
    {
        // A failed query throws: there is no sensible resolution to make up.
        var status = NtQueryTimerResolution(out var coarsest, out var finest, out var current);
        if (status != 0) throw new InvalidOperationException($"NtQueryTimerResolution failed (0x{status:X8}).");
        return new TimerResolutionInfo(coarsest / 10_000.0, finest / 10_000.0, current / 10_000.0);
    }

    public double? Request(double milliseconds)
    {
        // Opting out of the timer throttling is best effort: older Windows doesn't know the flag
        // and never throttled the request anyway.
        var state = new PowerThrottlingState { Version = 1, ControlMask = IgnoreTimerResolution, StateMask = 0 };
        SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<PowerThrottlingState>());

        var desired = (uint)Math.Round(milliseconds * 10_000);
        if (NtSetTimerResolution(desired, true, out var current) != 0) return null;
        _held = desired;
        // What Windows reports back is the resolution now in force, which may be finer than asked.
        return current / 10_000.0;
    }

    public void Release()
    {
        if (_held == 0) return;
        NtSetTimerResolution(_held, false, out _);
        _held = 0;
    }

    public double SleepOnce()
    {
        var started = Stopwatch.GetTimestamp();
        Thread.Sleep(1);
        return Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }
}
