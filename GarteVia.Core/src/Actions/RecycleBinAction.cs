using GarteVia.Core.Abstractions;
using GarteVia.Core.Cleaning;
using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Actions;

/// <summary>
/// The window onto the Recycle Bin — count, size, empty — so callers can be tested
/// with a fake.
/// </summary>
public interface IRecycleBin
{
    /// <summary>Bytes and items across EVERY drive — the bin Explorer counts is per-drive, but the user sees one.</summary>
    (long Bytes, long Items) Query();

    /// <summary>Empties every drive, with no confirmation dialog.</summary>
    bool Empty();
}

/// <summary>
/// Empties the Recycle Bin. Not an ongoing setting, so there is nothing to undo — the
/// bin is already the thing the user threw away.
/// </summary>
public sealed class RecycleBinAction : IOneShotAction
{
    /// <summary>
    /// Set once by the constructor. Every call goes through it, so a fake bin in tests drives both
    /// the plan and the execution.
    /// </summary>
    private IRecycleBin bin;

    /// <summary>Dependencies injected, real Shell in production or scripted in tests.</summary>
    public RecycleBinAction(IRecycleBin bin) => this.bin = bin;

    /// <inheritdoc />
    public string Id => "action.recycle-bin";

    /// <inheritdoc />
    public string Name => Loc.T("Empty the Recycle Bin");

    /// <inheritdoc />
    public string Description => Loc.T("Permanently deletes everything in your Recycle Bin.");

    /// <inheritdoc />
    public Risk Risk => Risk.Moderate;

    /// <inheritdoc />
    public bool PerUser => true;

    /// <inheritdoc />
    public Applicability IsApplicable(SystemInfo system) => Applicability.Yes;

    /// <inheritdoc />
    public Task<ActionPlan> PlanAsync(CancellationToken cancellationToken)
    {
        (long bytes, long items) = bin.Query();
        // Count is clamped to int.MaxValue because the plan holds an int. Bytes stays a long. An
        // empty bin gets a Blocker, so HasWork is false and the review screen has nothing to run.
        return Task.FromResult(new ActionPlan(
            Id,
            Name,
            Bytes: bytes,
            Count: (int)Math.Min(items, int.MaxValue),
            Locations: [Loc.T("Recycle Bin (all drives)")],
            Blocker: items == 0 ? Loc.T("The Recycle Bin is already empty.") : null));
    }

    /// <inheritdoc />
    public Task<ActionOutcome> ExecuteAsync(CancellationToken cancellationToken)
    {
        (long bytesBefore, long itemsBefore) = bin.Query();
        // Bytes and items are queried before emptying, because afterwards the bin reads zero and
        // the summary would report nothing freed.
        if (!bin.Empty())
        {
            // A failed empty reports no counts, since it's unknown how much, if any, was removed.
            return Task.FromResult(new ActionOutcome(false, Loc.T("The Recycle Bin couldn't be emptied. Some files may be in use.")));
        }

        // The summary reports what was counted before emptying.
        return Task.FromResult(new ActionOutcome(true, Loc.T(
            itemsBefore,
            $"Emptied the Recycle Bin: {itemsBefore} item, {Bytes.Format(bytesBefore)}.",
            $"Emptied the Recycle Bin: {itemsBefore} items, {Bytes.Format(bytesBefore)}.")));
    }
}
