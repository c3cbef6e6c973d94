/*
 * Works out the live status of one tweak and makes a Windows restore point for the engine. Status
 * checks run in a fixed order: outstanding journal entries, then retirement and applicability, a
 * manual setting, the tweak's own blocker, and finally probing each described change through its
 * handler against the machine reader. Any failure other than cancellation becomes an Unknown
 * status for that tweak alone. Restore point creation may lift the daily throttle through a
 * journaled transient setting, ends that setting, then polls until a newer restore point appears.
 */
using GarteVia.Core.Changes;
using GarteVia.Core.Journal;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

public sealed partial class TweakEngine
{
    private async Task<TweakStatusResult> StateOfAsync(ITweak tweak, SystemInfo system, JournalIndex journal, CancellationToken ct)
    {
        try
        {
            TweakContext ctx = Context(system);
            string? note = NoteOf(tweak, ctx);
            Applicability applicability = Applicable(tweak, system);
            // Recorded changes take priority, so a tweak with outstanding entries gets its status
            // from them even when retired or no longer applicable; those cases only add a block
            // reason.
            var outstanding = journal.Outstanding(tweak.Id.Value).ToList();
            if (outstanding.Count > 0)
            {
                string? blockReason = RetiredTweaks.IsRetired(tweak) ? RetiredTweaks.Reason
                    : !applicability ? Loc.T($"No longer recommended on this PC: {applicability.Reason}")
                    : null;
                return new TweakStatusResult(tweak.Id, LiveStatusOfEntries(tweak, outstanding), blockReason, true, note, null);
            }
            // ApplyRetiredForTests lets retired tweaks fall through to the normal checks.
            if (RetiredTweaks.IsRetired(tweak) && !_options.ApplyRetiredForTests)
                return new TweakStatusResult(tweak.Id, TweakStatus.NotSupported(RetiredTweaks.Reason), null, false, null, null);
            if (!applicability)
                return new TweakStatusResult(tweak.Id, TweakStatus.NotSupported(applicability.Reason), null, false, null, null);

            // A manual setting replaces probing: done on the reader gives AlreadySetByWindows,
            // otherwise NotSupported with the setting's text.
            ManualSetting? setting = tweak.Manual(system);
            if (setting is not null)
                return new TweakStatusResult(tweak.Id,
                    setting.IsDone(_d.Reader) ? new TweakStatus(TweakStatusKind.AlreadySetByWindows, null) : TweakStatus.NotSupported(setting.Text),
                    null, false, note, setting);

            if (tweak.Blocker(ctx) is { } blocker)
                return new TweakStatusResult(tweak.Id, TweakStatus.NotSupported(blocker), null, false, note, null);

            // Extreme blocker: a Windows update still waiting on a restart.
            string? finishUpdate = (tweak.Risk >= Risk.Extreme ? FinishingUpdateReason : null) is { } fr
                ? Loc.T($"{fr} Restart first, then this can be turned on.")
                : null;

            IReadOnlyList<ChangeSpec> specs = await tweak.DescribeChangesAsync(ctx, ct).ConfigureAwait(false);
            // With no changes, a tweak without a choice or with multi-select is NotSupported,
            // while a single-select choice reads as NotApplied.
            if (specs.Count == 0)
                return new TweakStatusResult(tweak.Id,
                    tweak.Choice is null or { MultiSelect: true } ? TweakStatus.NotSupported(tweak.NoChangesReason) : new TweakStatus(TweakStatusKind.NotApplied, null),
                    null, false, note, null);

            // Each change is probed separately, so 2 of 3 applied gives Partial and 0 of
            // 3 gives NotApplied.
            int done = specs.Count(s => HandlerFor(s).IsApplied(s, _d.Reader));
            // With nothing outstanding in the journal, 3 of 3 already applied means Windows or
            // something else set it, hence AlreadySetByWindows.
            var kind = done == specs.Count && specs.Count > 0 ? TweakStatusKind.AlreadySetByWindows
                     : done > 0 ? TweakStatusKind.Partial : TweakStatusKind.NotApplied;
            // finishUpdate is only set for Extreme-risk tweaks and rides along as the block reason
            // while the status still reflects the probes.
            return new TweakStatusResult(tweak.Id, new TweakStatus(kind, null), finishUpdate, false, note, null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Per-tweak unknown - a probe failure must never take the whole page down.
            return new TweakStatusResult(tweak.Id, TweakStatus.Unknown(e.Message), null, false, null, null);
        }
    }

    /// <summary>Creates a system restore point and waits for Windows to list it. Returns null on
    /// success, otherwise a message saying why no restore point was made.</summary>
    private async Task<string?> TryCreateRestorePointAsync(IMachineWriter writer, CancellationToken ct, string description)
    {
        IRestorePointService restorePoints = _d.RestorePoints;
        // Baseline for detecting a new point; null counts as 0, so the first ever point still
        // counts as newer.
        long before = restorePoints.NewestSequenceNumber() ?? 0;
        // Throttled when the newest point is under 24 hours old by the injected clock, e.g. 10
        // hours old is throttled and 30 hours is not.
        bool throttled = restorePoints.NewestCreatedUtc() is { } newest
                         && _d.Time.GetUtcNow() - newest < TimeSpan.FromHours(24);
        string? error = null;

        // Windows allows one restore point per day unless the throttle is lifted for the call.
        (JournalFile, JournalOperation)? transient = throttled
            ? BeginTransient(EngineTargets.RestorePointThrottle, writer)
            : null;
        // Without the transient setting Windows would refuse, so creation isn't attempted.
        if (throttled && transient is null)
            return Loc.T("Windows only allows one restore point per day, and the temporary setting to allow another couldn't be saved.");

        try
        {
            restorePoints.Create(description);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The error is kept rather than returned, because the point may still appear during
            // polling.
            error = e.Message;
        }
        finally
        {
            // Runs whether Create succeeded or threw, so the throttle setting is always ended.
            if (transient is { } t)
                EndTransient(t, writer);
        }

        // Success is judged only by the sequence number rising above the baseline, waiting up to
        // RestorePointPollAttempts delays; cancellation ends the wait by throwing.
        for (int attempt = 0; attempt < _options.RestorePointPollAttempts; attempt++)
        {
            if ((restorePoints.NewestSequenceNumber() ?? 0) > before)
            {
                _log.Info("Restore point created.");
                return null;
            }
            await Task.Delay(_options.RestorePointPollDelay, _d.Time, ct).ConfigureAwait(false);
        }

        // Polling ran out, so the Create exception text is included when there was one.
        return error is not null
            ? Loc.T($"Windows couldn't create a restore point: {error}")
            : Loc.T("Windows didn't create a restore point.");
    }
}

/// <summary>Identity/time of a backup file, for Undo's per-file list. Deletable only when none of
/// its changes are still outstanding.</summary>
public sealed record BackupFileInfo(
    string SessionId,
    string FileName,
    DateTimeOffset CreatedUtc,
    int Changes,
    int Outstanding,
    IReadOnlyList<string> Tweaks)
{
    /// <summary>
    /// A file with any change still outstanding must stay, as it is still needed to restore that
    /// change.
    /// </summary>
    public bool CanDelete => Outstanding == 0;
}
