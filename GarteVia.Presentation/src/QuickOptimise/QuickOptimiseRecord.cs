using GarteVia.Core;
using GarteVia.Core.Localization;
using GarteVia.Core.Profiles;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;

namespace GarteVia.Presentation.QuickOptimise;

/// <summary>
/// The saved history of what Quick Optimise did, shared across the screens: what it wrote, what
/// the check put back, and what was undone.
/// </summary>
public sealed class QuickOptimiseRecord(QuickOptimiseHistoryStore store, TimeProvider? time = null)
{
    /// <summary>
    /// Defaults to the system clock. Passing a clock lets the recorded times be fixed.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>
    /// What's on disk, once loaded: the first open builds it from the change log
    /// (<see cref="QuickOptimiseOlderRuns"/>), so a change Quick Optimise made before there was a
    /// history of its own still shows as its own.
    /// </summary>
    public QuickOptimiseHistory? Current { get; private set; }

    /// <summary>Whether loading has finished, so the screen knows <see cref="Current"/> is
    /// filled in.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>Fires when the record changes, so the open screens update together.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Reads the file, and on the very first open builds it from the change log and saves it.
    /// </summary>
    /// <param name="appliedByCombo">What's applied now, for building the history from the log.</param>
    /// <param name="picksNow">Today's picks, for building the history from the log.</param>
    public async Task LoadAsync(Func<IReadOnlySet<TweakId>> appliedByCombo, Func<QuickOptimisePlan> picksNow)
    {
        ArgumentNullException.ThrowIfNull(appliedByCombo);
        ArgumentNullException.ThrowIfNull(picksNow);

        try
        {
            // Reading and walking the log off the dispatcher keeps the app responsive.
            Current = await Background.RunAsync(
                "Quick Optimise: its history",
                () =>
                {
                    // A saved file always wins. The change log is only read when there is no file
                    // yet.
                    if (store.Load() is { } saved)
                    {
                        return saved;
                    }

                    var runs = QuickOptimiseOlderRuns.Read(store.LogLines());
                    // When nothing can be built from the log, an empty history for this version is
                    // saved instead.
                    var built = QuickOptimiseOlderRuns.History(runs, appliedByCombo(), picksNow(), ProductInfo.Version)
                        ?? QuickOptimiseHistory.Empty(ProductInfo.Version);

                    // Saved even when empty, so the log is only walked once.
                    store.Save(built);
                    if (built.FromOlderVersion)
                    {
                        // Only logged when earlier runs were actually found.
                        PerformanceLog.Write($"Quick Optimise: built its history from {runs.Count} earlier run(s); {built.Applied.Count} change(s) still active.");
                    }

                    return built;
                },
                Background.ReadTimeout);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            PerformanceLog.Write($"Quick Optimise: its history couldn't be read ({ex.GetType().Name}: {ex.Message}).");
            Current = null;
        }

        // Set on both paths, so the screen stops waiting even when the read failed.
        IsLoaded = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Records a run: what it applied and what it offered.</summary>
    public void RecordRun(IEnumerable<TweakId> applied, IEnumerable<TweakId> offered) =>
        Update(h => h.WithRun(applied, offered, _time.GetUtcNow(), ProductInfo.Version));

    /// <summary>Records a check against the machine (<see cref="QuickOptimiseHistory.WithCheck"/>).</summary>
    public void RecordCheck(IEnumerable<TweakId> offered, IReadOnlyList<DriveFact> drives, IEnumerable<TweakId> changedBack) =>
        Update(h => h.WithCheck(offered, drives, changedBack, _time.GetUtcNow(), ProductInfo.Version));

    /// <summary>Records an undo (<see cref="QuickOptimiseHistory.WithUndo"/>).</summary>
    public void RecordUndo(IEnumerable<TweakId> undone) =>
        Update(h => h.WithUndo(undone, ProductInfo.Version));

    /// <summary>Saves the change and tells the open screens.</summary>
    private void Update(Func<QuickOptimiseHistory, QuickOptimiseHistory> change)
    {
        // A change made with nothing loaded starts from an empty history for this version.
        Current = change(Current ?? QuickOptimiseHistory.Empty(ProductInfo.Version));
        IsLoaded = true;

        try
        {
            // A failed save is only logged. The change stays in memory and the screens are still
            // told, so the file can lag behind what's shown.
            store.Save(Current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PerformanceLog.Write($"Quick Optimise: its history couldn't be saved ({ex.Message}).");
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
