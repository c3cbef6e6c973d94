using GarteVia.Core.Localization;

namespace GarteVia.Core.Timing;

/// <summary>
/// The window's own hold on the Windows timer: a finer timer at one <see cref="TimerHoldLevel"/> while the app is
/// open, let go when set Off or disposed.
/// </summary>
public sealed class TimerHold(ITimerResolution timer) : IDisposable
{
    /// <summary>What is held now; Off when Windows refused the last request.</summary>
    public TimerHoldLevel Level { get; private set; }

    /// <summary>The last value held at <see cref="TimerHoldLevel.Tuned"/>, kept when the hold goes Off.</summary>
    public double? TunedMs { get; private set; }

    /// <summary>The value a measurement found best on this PC, or null before one.</summary>
    public double? RecommendedMs { get; set; }

    /// <summary>The milliseconds asked for at the current level; null when Off.</summary>
    public double? HeldMs => MsOf(Level);

    /// <summary>The held value as text, such as "0.507 ms"; empty when Off.</summary>
    public string HeldText => HeldMs is { } ms ? TimerResolutionInfo.Ms(ms) : string.Empty;

    /// <summary>Raised after every Set, refused or not.</summary>
    public event EventHandler? Changed;

    /// <summary>Holds <paramref name="level"/>, or lets go for Off; Tuned holds the last tuned value. Returns the status line.</summary>
    public string Set(TimerHoldLevel level)
    {
        // A new request replaces this process's earlier one, so only Off or a refusal lets go.
        var wanted = MsOf(level);
        if (wanted is not { } ms || timer.Request(ms) is null)
        {
            timer.Release();
            level = TimerHoldLevel.Off;
        }
        Level = level;
        Changed?.Invoke(this, EventArgs.Empty);
        return Level != TimerHoldLevel.Off
            ? Loc.T($"Holding {HeldText} while {ProductInfo.Name} is open.")
            : wanted is { } refused
                ? Loc.T($"Windows didn't accept {TimerResolutionInfo.Ms(refused)}, so nothing is held.")
                : Loc.T($"Off. {ProductInfo.Name} isn't asking Windows for a finer timer.");
    }

    /// <summary>Holds <paramref name="ms"/> as the tuned value. Returns the status line.</summary>
    public string SetTuned(double ms)
    {
        TunedMs = ms;
        return Set(TimerHoldLevel.Tuned);
    }

    /// <summary>Lets go of the hold, as setting it Off does.</summary>
    public void Dispose() => Set(TimerHoldLevel.Off);

    private double? MsOf(TimerHoldLevel level) => level switch
    {
        TimerHoldLevel.OneMs => 1.0,
        TimerHoldLevel.HalfMs => 0.5,
        TimerHoldLevel.Tuned => TunedMs,
        _ => null,
    };
}
