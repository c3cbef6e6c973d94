using GarteVia.Core.Monitoring;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Holds the background work while a game is running.
/// </summary>
/// <remarks>
/// While a game is open the checks and the Home graph wait until it closes. <see cref="CheckAnyway"/> lets them run
/// although the game is open, until that game closes or another one starts.
/// </remarks>
public sealed class BackgroundPause
{
    private readonly IGameActivity? _games;
    private readonly Lock _gate = new();
    private TaskCompletionSource _resumed = NewSignal();
    private string? _game;
    private bool _checkAnyway;

    /// <summary>Watches <paramref name="games"/> for a game starting or closing; without a watcher nothing is ever paused.</summary>
    public BackgroundPause(IGameActivity? games)
    {
        _games = games;
        if (games is null)
        {
            return;
        }

        _game = games.RunningGame;
        if (_game is not null)
        {
            PerformanceLog.Write($"{_game} is running: checks and the Home graph wait until it closes.");
        }

        // Every change the watcher reports goes through Update, which ignores reports that name
        // the same game again.
        games.Changed += (_, _) => Update(games.RunningGame);
    }

    /// <summary>The game that the watcher reported running, if any, for the window's footnote.</summary>
    public string? Game
    {
        get { lock (_gate) { return _game; } }
    }

    /// <summary>true while a game is open and <see cref="CheckAnyway"/> has not been asked for.</summary>
    public bool IsPaused
    {
        // Read under the lock so the game and the override are never seen half-changed.
        get { lock (_gate) { return _game is not null && !_checkAnyway; } }
    }

    /// <summary>The window turns the tray item's wording around when this changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Let the checks run although a game is open, until that game closes or another one starts.</summary>
    public void CheckAnyway()
    {
        lock (_gate)
        {
            // With no game open, or the override already on, there is nothing to release and no
            // event is raised.
            if (_game is null || _checkAnyway)
            {
                return;
            }

            _checkAnyway = true;
            // Releases everyone awaiting WhenResumedAsync at once; the signal stays completed
            // until a new game starts.
            _resumed.TrySetResult();
        }

        PerformanceLog.Write("Check now: checks run although a game is running.");
        // Raised outside the lock so a handler can read Game or IsPaused without waiting on the
        // lock it was raised under.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The Home graph waits on this, so opening it mid-game is as quiet as the refresh is.</summary>
    public Task WhenResumedAsync(CancellationToken cancellationToken = default)
    {
        Task wait;
        lock (_gate)
        {
            if (_game is null || _checkAnyway)
            {
                return Task.CompletedTask;
            }

            // The task is taken under the lock because Update may replace _resumed; awaiting it
            // after leaving the lock keeps waiters out of the lock.
            wait = _resumed.Task;
        }

        return wait.WaitAsync(cancellationToken);
    }

    internal void Update(string? game)
    {
        string? started = null;
        string? stopped = null;
        lock (_gate)
        {
            // Case-insensitive, so the same game reported with different casing is not taken as a
            // switch, which would wrongly clear the override.
            if (string.Equals(game, _game, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var was = _game;
            started = game;
            stopped = was;
            _game = game;
            // Any change of game, to another one or to none, ends the override.
            _checkAnyway = false;
            if (game is null)
            {
                // No game left: waiters are let go. The old signal is kept, since it is already
                // completed and stays so.
                _resumed.TrySetResult();
            }
            else if (_resumed.Task.IsCompleted)
            {
                // A fresh signal only when the old one has completed; going straight from one game
                // to another keeps the pending signal and the people waiting on it.
                _resumed = NewSignal();
            }
        }

        if (started is not null)
        {
            PerformanceLog.Write($"{started} is running: checks and the Home graph wait until it closes.");
        }
        else
        {
            // Reached only when a game closed, because a change with no new game must have had one
            // before.
            PerformanceLog.Write($"{stopped} closed: checks carry on.");
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    // RunContinuationsAsynchronously, because the signal is completed inside the lock, and a waiter's
    // continuation must not run there.
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
