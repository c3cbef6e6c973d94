namespace GarteVia.Core.Actions;

using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

/// <summary>
/// Runs Windows' own drive optimiser (<c>defrag.exe X: /O</c>) on one fixed drive. The action has no undo by design:
/// defragmenting changes nothing you could want back.
/// </summary>
public sealed class OptimiseDriveAction(IDriveTools tools, FixedDrive drive, DriveOptimisationHistory history, TimeProvider time) : IOneShotAction
{
    private readonly IDriveTools _tools = tools;

    private readonly FixedDrive _drive = drive;

    private readonly DriveOptimisationHistory _history = history;

    private readonly TimeProvider _time = time;

    public string Id => "action.optimise-drive";

    public string Name => Loc.T($"Optimise drive {_drive.Letter}:");

    public string Description => Loc.T(
        $"Runs Windows' own drive optimiser on {_drive.Display}: {_drive.What}. Nothing to undo: files and settings don't change.");

    public Risk Risk => Risk.Safe;

    public bool PerUser => false;

    /// <summary>The drive this action instance optimises.</summary>
    public FixedDrive Drive => _drive;

    public Applicability IsApplicable(SystemInfo system) => Applicability.Yes;

    /// <summary>
    /// The plan reports no bytes freed and no count, only the optimiser step it runs.
    /// </summary>
    public Task<ActionPlan> PlanAsync(CancellationToken cancellationToken) => Task.FromResult(new ActionPlan(
        Id,
        Name,
        Bytes: null,
        Count: null,
        Locations: [$"defrag {_drive.Letter}: /O ({_drive.What})"]));

    public Task<ActionOutcome> ExecuteAsync(CancellationToken cancellationToken)
    {
        // The optimiser call runs synchronously, so the returned task is already complete.
        bool optimised = _tools.Optimise(_drive, cancellationToken);
        // History is recorded only after a successful run, so a failed or cancelled optimiser run
        // never counts as the drive's last optimisation.
        if (!optimised)
        {
            return Task.FromResult(new ActionOutcome(false, Loc.T(
                $"Drive {_drive.Letter}: wasn't optimised: Windows' optimiser stopped or reported a problem.")));
        }

        // Remember this as the last time this drive was optimised.
        _history.Record(_drive.Letter, _time.GetUtcNow());

        // Only the summary text depends on the media type; the same optimiser call runs for every
        // drive, and "defragmented" is shown for hard disks alone.
        string summary = _drive.Media == DriveMedia.Hdd
            ? Loc.T($"Drive {_drive.Letter}: defragmented.")
            : Loc.T($"Drive {_drive.Letter}: optimised.");
        return Task.FromResult(new ActionOutcome(true, summary));
    }
}
