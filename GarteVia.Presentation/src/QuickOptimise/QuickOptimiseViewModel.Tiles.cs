/*
 * Turns the planner's result into what the sheet shows, and keeps the change count, progress text
 * and Optimise button in step with it. Picks passes the system snapshot, engine tweaks, card plan,
 * drive facts, check states and the manual-done keys to QuickOptimisePlanner.Plan. Show splits the
 * planned picks into a left column (Power, Gaming) and a right column, handing each row
 * UpdateCount, and then recounts. ReadDrivesAsync supplies the drive facts, and ProgressReporter
 * turns engine progress into a step line and a percentage during a run.
 */
using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Profiles;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;

namespace GarteVia.Presentation.QuickOptimise;

/// <summary>Building and refreshing the tiles; separate from the sheet's own behaviour.</summary>
public sealed partial class QuickOptimiseViewModel
{
    /// <summary>
    /// _manualDone is read when this is called, so the plan reflects whichever manual keys are
    /// known at that moment.
    /// </summary>
    private QuickOptimisePlan Picks(
        IReadOnlyList<DriveFact>? drives,
        IReadOnlyDictionary<TweakId, QuickTweakState>? states,
        bool drivesUnknown = false)
        => QuickOptimisePlanner.Plan(new QuickOptimiseInput(
            _system.Current,
            _engine.Tweaks,
            _cards.Plan,
            drives,
            states,
            DeviceNames.Short,
            drivesUnknown,
            _manualDone));

    private async Task<(IReadOnlyList<DriveFact>? Drives, bool Unknown)> ReadDrivesAsync(CancellationToken ct)
    {
        IDriveTools? tools = _drives;
        // With no drive tools the drives are not read at all: null with Unknown false, unlike a
        // failed read.
        if (tools is null)
        {
            return (null, false);
        }
        // Cancellation through the caller's own token is not caught and propagates; any other
        // failure, a timeout included, returns null with Unknown true.
        try
        {
            // Read in the background, with a timeout, so the sheet stays responsive.
            List<DriveFact> list = await Background.RunAsync(
                "Quick Optimise: reading your drives",
                () => tools.ListDrives().Select(DriveFact.From).ToList(),
                DrivesTimeout, ct);
            return (list, false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            // Not "there are no drives": a timeout or a read failure is the PC
            // not being determined (Unknown).
            PerformanceLog.Write(ex is TimeoutException
                ? "Quick Optimise: the drives didn't answer in " + PerformanceLog.Time(DrivesTimeout) + ": the hard-drive pick shows as Unknown."
                : $"Quick Optimise: the drives couldn't be read ({ex.GetType().Name}: {ex.Message}): the hard-drive pick shows as Unknown.");
            return (null, true);
        }
    }

    /// <param name="counts">
    /// Whether the picks are shown as rows; before the checks only the PC is shown.
    /// </param>
    private void Show(QuickOptimisePlan plan, bool counts)
    {
        Pc = plan.Pc;
        PcNote = string.Join(" ", plan.Notes);
        // Without counts the rows are emptied, so Left, Right and the count show nothing while
        // only the PC facts display.
        _rows = counts
            ? plan.Picks.Select(p => new QuickPickRow(p, UpdateCount)).ToList()
            : [];
        // Any group other than Power or Gaming goes right, including one GroupName has no label
        // for.
        Left = Groups(_rows.Where(r => r.Pick.Group is QuickGroup.Power or QuickGroup.Gaming));
        Right = Groups(_rows.Where(r => r.Pick.Group is not (QuickGroup.Power or QuickGroup.Gaming)));
        OnPropertyChanged(nameof(Rows));
        UpdateCount();
    }

    /// <summary>
    /// GroupBy keeps the order in which each group first appears, so the groups follow the order of
    /// the picks.
    /// </summary>
    private static List<QuickGroupView> Groups(IEnumerable<QuickPickRow> rows)
        => [.. rows.GroupBy(r => r.Pick.Group).Select(g => new QuickGroupView(GroupName(g.Key), [.. g]))];

    /// <summary>
    /// An unlisted group falls back to its untranslated enum name.
    /// </summary>
    private static string GroupName(QuickGroup group) => group switch
    {
        QuickGroup.Power => Loc.T("Power"),
        QuickGroup.Gaming => Loc.T("Gaming"),
        QuickGroup.Input => Loc.T("Input"),
        QuickGroup.Network => Loc.T("Network"),
        QuickGroup.Storage => Loc.T("Storage"),
        QuickGroup.Privacy => Loc.T("Privacy"),
        QuickGroup.CleanerWindows => Loc.T("Cleaner Windows"),
        _ => group.ToString(),
    };

    private void UpdateCount()
    {
        // Rows without a switch are left out, as Optimise's request leaves them
        // out; rows made only of those have nothing to change.
        int n = _rows.Where(r => r.HasSwitch && r.IsOn).Sum(r => r.Pick.Changes.Count);
        ChangesText = n switch
        {
            0 when _rows.Count > 0 && !_rows.Any(r => r.HasSwitch) => Loc.T("Nothing to change"),
            0 => Loc.T("Nothing ticked"),
            _ => Loc.T(n, $"{n} change", $"{n} changes"),
        };
        // OnStageChanged also calls this, so leaving Review disables Optimise.
        CanOptimise = n > 0 && Stage == QuickOptimiseStage.Review && IsOpen;
    }

    private void StartRunning(string title)
    {
        RunningTitle = title;
        RunningStep = Loc.T("Checking your settings…");
        RunningPercent = 0;
        // Title, step and percent are reset before Stage switches, so the running view never shows
        // the last run's text.
        Stage = QuickOptimiseStage.Running;
    }

    private Progress<EngineProgress> ProgressReporter() => new(p =>
    {
        // The sheet's title already names the action, so the step drops its verb.
        string step = WithoutVerb(p.Message);
        // The counter is one-based: Done 2 of Total 5 reads "3 of 5" at 40 percent, and it is
        // dropped once Done reaches Total.
        RunningStep = p.Total > 0 && p.Done < p.Total
            ? Loc.T($"{step} · {p.Done + 1} of {p.Total}")
            : step;
        // A zero total gives 0 instead of dividing by zero.
        RunningPercent = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
    });

    private static string WithoutVerb(string message)
    {
        // This marker is placed where the name goes in each translated pattern, and its position
        // splits the pattern into the text before and after the name.
        string name = "\u0001";
        foreach (string pattern in new[] { Loc.T($"Applying {name}"), Loc.T($"Undoing {name}") })
        {
            int at = pattern.IndexOf(name, StringComparison.Ordinal);
            // A translation that drops the name gives no split, so it is skipped.
            if (at < 0)
            {
                continue;
            }
            string head = pattern[..at];
            string tail = pattern[(at + name.Length)..];
            // For "Applying {name}", head is "Applying " and tail is empty, so "Applying Game
            // Mode" yields "Game Mode". The length check stops head and tail overlapping in a
            // short message.
            if (head.Length + tail.Length > 0
                && message.Length >= head.Length + tail.Length
                && message.StartsWith(head, StringComparison.Ordinal)
                && message.EndsWith(tail, StringComparison.Ordinal))
            {
                return message[head.Length..^tail.Length];
            }
        }
        // When no pattern matches, the message is kept whole.
        return message;
    }
}
