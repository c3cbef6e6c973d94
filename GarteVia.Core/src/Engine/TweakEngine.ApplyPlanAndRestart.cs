/*
 * Builds an apply plan for a request and carries out a confirmed Windows restart. Planning rejects
 * the whole request when the profile's tier exceeds the licence. Otherwise it walks tweaks in
 * apply order, skips any that conflict through an exclusive group, and runs each remaining tweak
 * through a per-tweak pass that checks it and captures current values. Restart takes the shared
 * operation lock and gathers the journal's boot changes and the BitLocker state for a
 * confirmation. It can pause BitLocker before restarting, and tries to resume it if the restart
 * call fails.
 */
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using GarteVia.Core.Changes;
using GarteVia.Core.Journal;
using GarteVia.Core.Machine;
using GarteVia.Core.Profiles;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Engine;

public sealed partial class TweakEngine
{
    private async Task<ChangePlan> PlanApplyCoreAsync(ApplyRequest request, SystemInfo system, JournalIndex journal,
        CancellationToken ct = default)
    {
        List<PlannedTweak> plan = new ();
        List<SkippedItem> skipped = new ();
        // The profile tier gate runs before any tweak is examined. If the licence tier is lower,
        // every requested id becomes a RequiresPlan skip and no tweak is planned.
        TweakTier needs = Plans.TierOfProfile(request.ProfileId);
        if (needs > _d.Licence.Tier)
        {
            skipped.AddRange(request.Tweaks.Select(id =>
            {
                // An id that doesn't resolve still gets a skip row, using the raw id for both its
                // id and its name.
                ITweak? tweak = Find(id);
                return tweak is null
                    ? new SkippedItem(id.Value, id.Value, SkipReason.RequiresPlan, Loc.T($"Profiles: {PlanText(needs)}"))
                    : new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.RequiresPlan, Loc.T($"Profiles: {PlanText(needs)}"));
            }));
            return new ChangePlan(PlanKind.Apply, request, plan, skipped, Array.Empty<DriftItem>(), ApplyBlocker(system, journal), null);
        }
        // Maps an exclusive group name to the tweak already planned for it in this pass. Ordinal
        // comparison means group names must match exactly.
        Dictionary<string, ITweak> picked = new (StringComparer.Ordinal);
        foreach (ITweak tweak in ResolveInApplyOrder(request, skipped))
        {
            // ExclusiveConflict receives both the journal and the groups picked so far, and a
            // returned message turns the tweak into a NotSupported skip.
            if (ExclusiveConflict(tweak, journal, picked) is string conflict)
            {
                skipped.Add(new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.NotSupported, conflict));
                continue;
            }
            (PlannedTweak? planned, SkippedItem? skippedItem, _)
                = await PlanTweakAsync(tweak, system, ct, request.OptionFor(tweak.Id)).ConfigureAwait(false);
            // The third tuple element, the captured originals, is discarded here; only the plan
            // row or the skip is kept.
            if (planned is not null)
            {
                plan.Add(planned);
                // A group is recorded only after its tweak plans successfully, so a skipped tweak
                // doesn't block a later member of the same group.
                if (tweak.ExclusiveGroup is not null)
                {
                    picked[tweak.ExclusiveGroup] = tweak;
                }
            }
            else
            {
                // Every return from PlanTweakAsync with a null plan carries a skip, so the
                // null-forgiving operator holds.
                skipped.Add(skippedItem!);
            }
        }
        // The finishing-update warning is attached only when at least one tweak will change; a
        // plan with nothing to change carries null warnings.
        IReadOnlyList<string>? warnings = plan.Count > 0 && FinishingUpdateReason is string finishing
            ? new [] { Loc.T($"{finishing} These changes can still be made, but restart soon so Windows can finish.") }
            : null;
        return new ChangePlan(PlanKind.Apply, request, plan, skipped, Array.Empty<DriftItem>(),
            ApplyBlocker(system, journal), warnings);
    }

    /// <summary>
    /// One tweak's planning pass from PlanApplyCoreAsync: retired, applicability, tier and licence checks,
    /// extreme and pending-update checks, option check, manual-only check, target context, claim check
    /// against DeclaredTargets, change description and capture, restorability checks. Returns the
    /// planned tweak and its captured changes, or a skip explaining why it can't be safely done on
    /// this PC.
    /// </summary>
    private async Task<(PlannedTweak? Planned, SkippedItem? Skipped, List<Captured>? Captured)>
        PlanTweakAsync(ITweak tweak, SystemInfo system, CancellationToken ct, string? option = null)
    {
        // Retired tweaks are skipped unless the test option is set, in which case they fall
        // through to the normal checks.
        if (RetiredTweaks.IsRetired(tweak))
        {
            if (!_options.ApplyRetiredForTests)
            {
                return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.Retired,
                    RetiredTweaks.Reason), new List<Captured>());
            }
        }
        Applicability applicable = Applicable(tweak, system);
        if (!applicable)
        {
            return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.NotSupported, applicable.Reason),
                new List<Captured>());
        }
        // The effective risk for this system can differ from the declared tweak.Risk. The update
        // wait below checks both, so either one at High or above makes the tweak wait.
        Risk risk = tweak.EffectiveRisk(system);
        // Tier is rechecked per option, since the tier a tweak needs comes from the chosen option.
        TweakTier needs = tweak.TierFor(option);
        if (needs > _d.Licence.Tier)
        {
            return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.RequiresPlan, PlanText(needs)),
                new List<Captured>());
        }
        if (risk == Risk.Extreme && !ExtremeTweaksEnabled)
        {
            return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.ExtremeHidden,
                Loc.T("Extreme tweaks are off. Turn on Settings › Show extreme tweaks first.")), new List<Captured>());
        }
        if (risk >= Risk.High || tweak.Risk >= Risk.High)
        {
            if (FinishingUpdateReason is string finishing)
            {
                return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.WaitingForUpdate,
                    Loc.T($"{finishing} High-risk changes wait until it's done: restart first, then try again.")),
                    new List<Captured>());
            }
        }
        TweakChoice? choice = tweak.Choice;
        // A tweak with a choice needs a valid option. With no option the message asks the user to
        // choose, using the lowercased label. An unrecognised option gets the choice's own refusal
        // text.
        if (choice is not null && choice.Find(option) is null)
        {
            return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.NeedsChoice,
                option is null ? Loc.T($"Choose a {Loc.T(choice.Label).ToLowerInvariant()} first.") : choice.Refusal(option)),
                new List<Captured>());
        }
        ManualSetting? manual = tweak.Manual(system);
        if (manual is not null)
        {
            return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.NotSupported, manual.Text),
                new List<Captured>());
        }
        // The same context, built with the option, feeds both Blocker and DescribeChangesAsync.
        TweakContext context = Context(system, option);
        if (tweak.Blocker(context) is string blocker)
        {
            return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.NotSupported, blocker),
                new List<Captured>());
        }
        IReadOnlyList<ChangeSpec> specs = await tweak.DescribeChangesAsync(context, ct).ConfigureAwait(false);
        // An empty spec list is reported with the tweak's own reason as NotSupported, not as
        // AlreadySet.
        if (specs.Count == 0)
        {
            return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.NotSupported, tweak.NoChangesReason),
                new List<Captured>());
        }
        List<Captured> captured = new ();
        List<PlannedChange> rows = new ();
        foreach (ChangeSpec spec in specs)
        {
            // A tweak may touch only what it declared; anything forbidden is refused outright.
            if (!tweak.DeclaredTargets.Any(p => p.Matches(spec.TargetKey)) || ForbiddenTargets.IsForbidden(spec))
            {
                // One bad spec rejects the whole tweak, even if earlier specs passed; anything
                // captured for them is dropped.
                _log.Error($"Refused undeclared or forbidden target {spec.TargetKey} for {tweak.Id}.");
                return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.TargetNotAllowed,
                    Loc.T("This tweak tried to change a setting it doesn't declare. Nothing was changed.")), new List<Captured>());
            }
            IChangeHandler handler = HandlerFor(spec);
            // Specs already at their desired state are left out, so the plan lists only rows that
            // would change.
            if (handler.IsApplied(spec, _d.Reader))
            {
                continue;
            }
            // The original is captured first because CanRestoreFaithfully judges restorability
            // from that captured value.
            JsonNode original = handler.Capture(spec, _d.Reader);
            if (!handler.CanRestoreFaithfully(spec, original, out string? faithlessReason))
            {
                return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.CannotRestoreFaithfully,
                    faithlessReason!), new List<Captured>());
            }
            captured.Add(new Captured(handler, spec, original));
            rows.Add(new PlannedChange(spec.Kind, spec.TargetKey, handler.DescribeTarget(spec),
                handler.DescribeOriginal(original), handler.DescribeDesired(spec)));
        }
        // Example: a tweak with three specs, all already applied, reaches here with nothing
        // captured and is reported as AlreadySet.
        if (captured.Count == 0)
        {
            return (null, new SkippedItem(tweak.Id.Value, tweak.Name, SkipReason.AlreadySet,
                Loc.T("Already set on this PC – nothing to change.")), new List<Captured>());
        }
        PlannedTweak planned = new (tweak.Id, tweak.Name, risk, tweak.Impact, tweak.Restart,
            tweak.Details.HonestyNote, tweak.Details.SideEffects, rows, tweak.WhatCanHappen, tweak.Warnings,
            TweakText.ImpactLabel(tweak), tweak.ShortDescription, tweak.Details.WhatItChanges);
        // The captured list pairs each handler and spec with its original value, in spec order,
        // matching the rows in the plan.
        return (planned, null, captured);
    }

    /// <summary>
    /// Restarts Windows after confirmation, returning a status, a message and whether BitLocker was
    /// paused.
    /// </summary>
    public async Task<RestartResult> RestartAsync(
        CancellationToken cancellationToken = default)
    {
        // Without a restarter, nothing else runs: the lock isn't taken and no confirmation is
        // asked.
        if (_d.Restarter is null)
        {
            return new RestartResult(RestartStatus.Failed, Loc.T("Restart Windows from the Start menu."), false);
        }
        using IDisposable? hold = _d.Lock.TryAcquire();
        // TryAcquire yields null while another operation holds the lock. The using declaration
        // keeps the lock held until this method returns.
        if (hold is null)
        {
            return new RestartResult(RestartStatus.Busy,
                Loc.T("Another Combo's Tweaks operation is running. Try again when it has finished."), false);
        }
        List<string> warnings = new ();
        JournalIndex journal = LoadForWrite(warnings);
        // The boot-affecting changes recorded since the last boot drive both the confirmation text
        // and whether a BitLocker pause is offered.
        List<string> changesSinceBoot = BootChangesSinceBoot(journal);
        BitLockerVolume bitLocker = ReadBitLocker();
        // A pause is offered only when there are boot changes and the volume reports it needs one.
        // PauseBlocker can still veto it, and its reason is passed to the confirmation.
        bool offerPause = changesSinceBoot.Count > 0 && bitLocker.NeedsPause;
        string? pauseStop = offerPause ? PauseBlocker(_d.System()) : null;
        RestartConfirmation confirmation
            = new (changesSinceBoot, bitLocker, offerPause && pauseStop is null, pauseStop);
        ConfirmationAnswer answer = await _d.Confirmations.ConfirmAsync(confirmation, cancellationToken).ConfigureAwait(false);
        // Pausing needs both the PauseAndRestart answer and CanPause, so that answer when no pause
        // was allowed restarts without pausing.
        bool pausing = answer.Choice == ConfirmationChoice.PauseAndRestart && confirmation.CanPause;
        // Any answer other than Confirm or PauseAndRestart cancels before anything is changed.
        if (answer.Choice is not (ConfirmationChoice.Confirm or ConfirmationChoice.PauseAndRestart))
        {
            return new RestartResult(RestartStatus.Cancelled, Loc.T("Not restarted."), false);
        }
        _log.Info($"Restart requested: {changesSinceBoot.Count} boot change(s) since start, BitLocker {bitLocker.Status}, pause={pausing}.");
        if (pausing)
        {
            // If suspending fails, the restart is abandoned, so the PC never restarts on an
            // unplanned pause attempt.
            string? suspendFailure = RecordBitLockerAction(BitLockerSuspendId, "Pause BitLocker for one restart",
                () => _d.BitLocker.SuspendForOneRestart(), warnings);
            if (suspendFailure is not null)
            {
                return new RestartResult(RestartStatus.Failed,
                    Loc.T($"BitLocker couldn't be paused ({suspendFailure}), so the PC wasn't restarted. Make sure you have your recovery key (aka.ms/myrecoverykey), then restart from the Start menu."), false);
            }
        }
        string? restartFailure = _d.Restarter.Restart();
        if (restartFailure is not null)
        {
            _log.Error($"Restart failed: {restartFailure}");
            // After a failed restart with BitLocker paused, a resume is attempted. resumed is true
            // only when RecordBitLockerAction reports no failure, and the message tells the user
            // which state BitLocker was left in.
            bool resumed = pausing
                && RecordBitLockerAction(BitLockerResumeId, "Resume BitLocker",
                    () => _d.BitLocker.Resume(), warnings) is null;
            string restartMessage = pausing
                ? (resumed
                    ? Loc.T($"Windows didn't restart ({restartFailure}). BitLocker was turned back on. Restart from the Start menu.")
                    : Loc.T($"Windows didn't restart ({restartFailure}). BitLocker is still paused: use Resume BitLocker now in Backups & Fixes. Restart from the Start menu."))
                : Loc.T($"Windows didn't restart ({restartFailure}). Restart from the Start menu.");
            return new RestartResult(RestartStatus.Failed, restartMessage, false);
        }
        // The final flag reports whether BitLocker was paused for this restart.
        return new RestartResult(RestartStatus.Restarting, pausing
            ? Loc.T("Restarting. BitLocker is paused for this one restart.")
            : Loc.T("Restarting."), pausing);
    }
}
