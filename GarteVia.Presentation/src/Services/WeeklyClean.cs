using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Monitoring;
using GarteVia.Presentation.Cards;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Runs the cleaning pass once a week, a little after the app starts, so the dashboard's headline
/// number doesn't climb between visits and Storage's "clean what's safe" isn't the only way to
/// stop it. Only a fixed set of cleaners runs unattended. It skips when it's switched off, when
/// it isn't due yet, when nothing can run here, and while a game is running.
/// </summary>
public sealed class WeeklyClean
{
    public WeeklyClean(TweakCardStore cards, SettingsStore settings, IReadOnlyList<IOneShotAction> targets, TimeProvider time, IGameActivity games)
    {
        this.cards = cards;
        this.settings = settings;
        this.targets = targets;
        this.time = time;
        this.games = games;
    }

    /// <summary>The cleaners that run unattended.</summary>
    public static IReadOnlyList<string> Ids { get; } = new[]
    {
        "clean.user-temp",
        "clean.windows-temp",
        "clean.delivery-optimization",
        "clean.driver-installers",
        "clean.launcher-caches",
    };

    /// <summary>How long to wait after startup before running them, so a quick visit never pays
    /// for it and the machine has settled.</summary>
    public TimeSpan After { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>One week.</summary>
    public static TimeSpan Every { get; } = TimeSpan.FromDays(7);

    /// <summary>The targets that can run here now: available, and unlocked for their tier.</summary>
    public IReadOnlyList<IOneShotAction> Targets => targets
        .Where(t => Ids.Contains(t.Id) && !cards.IsLocked(Plans.TierOfAction(t.Id)))
        .ToArray();

    /// <summary>When the next run is due, or null when it's switched off in Settings.</summary>
    public DateTimeOffset? NextDue
    {
        get
        {
            // Settings are loaded on every read, so switching it off in Settings takes effect
            // without a restart.
            var current = settings.Load();
            return current is not { AutoClean: true }
                ? null
                : (current.AutoCleanLastUtc ?? DateTimeOffset.MinValue) + Every;
        }
    }

    /// <summary>Waits out the startup delay, then runs the pass if a week has passed, and records
    /// the run once the engine has reported back.</summary>
    public async Task<bool> RunIfDueAsync()
    {
        if (After > TimeSpan.Zero)
        {
            // The delay goes through the injected TimeProvider, so a fake clock can skip the two
            // minutes. Resuming on the captured context lets the run and the settings save happen
            // where the call started.
            await Task.Delay(After, time).ConfigureAwait(true);
        }

        var due = NextDue;
        // A run that never happened counts as MinValue plus a week, so the first pass is due at
        // once. Targets is worked out again here, so a tier unlocked since startup is included.
        // Games may be null, and then running games aren't checked.
        if (due is null || due.Value > time.GetUtcNow() || games?.RunningGame is not null || Targets is not { Count: > 0 } actions)
        {
            return false;
        }

        var result = await cards.RunAutomaticActionsAsync(actions, Loc.T("Weekly clean")).ConfigureAwait(true);
        // Only a run that finished (succeeded, partial or failed) is recorded. A null result or
        // any other status leaves the date alone, so the next startup tries again.
        if (result is null || result.Status is not (EngineRunStatus.Completed or EngineRunStatus.CompletedWithIssues or EngineRunStatus.BackupFailed))
        {
            return false;
        }

        var now = time.GetUtcNow();
        // Settings are loaded again after the run, so anything changed in Settings during it isn't
        // overwritten.
        var current = settings.Load();
        // The weekly date moves even on failure, so a failing cleaner waits a week instead of
        // retrying on every start. CleanerLastRunUtc moves only when something was cleaned.
        settings.Save(current with
        {
            AutoCleanLastUtc = now,
            CleanerLastRunUtc = result.Status == EngineRunStatus.BackupFailed ? current.CleanerLastRunUtc : now,
        });
        return true;
    }

    private readonly TweakCardStore cards;
    private readonly SettingsStore settings;
    private readonly IReadOnlyList<IOneShotAction> targets;
    private readonly TimeProvider time;
    private readonly IGameActivity games;
}
