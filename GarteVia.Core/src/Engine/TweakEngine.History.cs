/*
 * Builds report history entries from journal operations and resolves tweak ids to localized
 * display names through Find. ToHistoryItem chooses a description from the operation type and the
 * BitLocker ids, then maps the operation state to a status word.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Changes;
using GarteVia.Core.Journal;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

public sealed partial class TweakEngine
{
    /// <summary>True when the planned tweak is known to briefly drop the network connection.</summary>
    private bool CausesNetworkInterruption(PlannedTweak t)
    {
        var tweak = Find(t.Id);
        // An id that Find cannot resolve is treated as causing no interruption.
        if (tweak is null) return false;
        return tweak.Flags.HasFlag(TweakFlags.CausesNetworkInterruption);
    }

    /// <summary>Display name for a journal tweak id; falls back to the raw id.</summary>
    private string TweakDisplayName(string? id)
    {
        if (id is null) return Loc.T("Undo");
        // A journal id that does not parse is shown exactly as stored.
        if (!TweakId.TryParse(id, out var tweakId)) return id;
        return Find(tweakId)?.Name ?? id;
    }

    private ReportHistoryItem ToHistoryItem((int Ordinal, JournalOperation Operation) x)
    {
        var op = x.Operation;
        var when = op.StartedUtc;

        string what;
        // Apply is tested first, so an Apply operation reads "Applied" even for a BitLocker id.
        // The BitLocker ids are tested before Action, so those operations never read "can't be
        // undone".
        if (op.Type == OperationType.Apply)
            what = Loc.T($"Applied {Loc.T(TweakDisplayName(op.TweakId))}");
        else if (op.TweakId == BitLockerSuspendId)
            what = Loc.T("Paused BitLocker for one restart");
        else if (op.TweakId == BitLockerResumeId)
            what = Loc.T("Resumed BitLocker");
        else if (op.Type == OperationType.Action)
            what = Loc.T($"Ran {op.TweakId} (can't be undone)");
        else if (op.TweakId is not null)
            what = Loc.T($"Undid {Loc.T(TweakDisplayName(op.TweakId))}");
        else
            what = Loc.T("Undo everything");

        // Any state not listed here falls to "needs attention".
        var status = op.State switch
        {
            OperationState.Completed => Loc.T("done"),
            OperationState.RolledBack => Loc.T("failed and was put back"),
            OperationState.Pending => Loc.T("interrupted"),
            _ => Loc.T("needs attention"),
        };

        return new ReportHistoryItem(when, what, status);
    }

    private string SuspendBitLocker() => _d.BitLocker.SuspendForOneRestart();

    private sealed record Captured(IChangeHandler Handler, ChangeSpec Spec, JsonNode Original);
}
