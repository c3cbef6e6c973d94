/*
 * Turns parsed command-line arguments into engine runs and process exit codes. Apply and FpsCap
 * each reduce their target to a list of tweak ids plus per-tweak option strings and hand both to
 * RunApply. RunApply plans with one engine, passes the plan through a fixed series of gates, and
 * only then builds a second engine to execute it. RevertAll follows the same plan, show, execute
 * order for undoing everything, and Report only reads. Recover settles an interrupted earlier run
 * before a write, and Finish with MapStatus turns the engine result and any refusal into the exit
 * code.
 */
using GarteVia.Core.Engine;
using GarteVia.Core.Games;
using GarteVia.Core.Profiles;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Cli;

// The command line's doors that change this PC: --apply (also the dry run),
// --revert-all, and the game frame cap. One engine stands in for the app in
// each, with confirmations that say yes only for what the command line asked
// for. BitLocker is checked before any boot change, and an interrupted
// earlier run is cleaned up first or the change stops.
internal sealed class CliWriteCommands
{
    /// <summary>
    /// Source of every engine, system snapshot, custom profile lookup and history store used here;
    /// each command asks it for fresh engines instead of keeping one.
    /// </summary>
    private readonly ICliEngineFactory _engines;
    /// <summary>
    /// Console side: Out for plans and results, Error for refusals and usage, plus the Y prompt and
    /// whether a person is at the keyboard.
    /// </summary>
    private readonly ICliHost _host;

    public CliWriteCommands(ICliEngineFactory engines, ICliHost host)
    {
        _engines = engines;
        _host = host;
    }

    // A dry run with no --apply shows the Quick Optimise plan.
    public int Apply(CliParseResult parsed, bool dryRunOnly)
    {
        var args = parsed.Arguments;
        // dryRunOnly comes from the dry-run command itself; otherwise --dry-run next to --apply
        // turns the same parsing into a preview.
        var dryRun = dryRunOnly || CliParser.HasFlag(args, "--dry-run");
        // In a bare dry run the --apply value is optional and falls back to the Quick Optimise
        // profile id; a real apply must name its target or gets the usage line below.
        var target = dryRunOnly ? CliParser.GetOption(args, "--apply") ?? QuickOptimisePlanner.ProfileId : CliParser.GetOption(args, "--apply");
        if (string.IsNullOrWhiteSpace(target))
        {
            _host.Error.WriteLine("Usage: --apply <tweak-id[,tweak-id...]> or --apply <profile>. Run --list-tweaks or --list-profiles.");
            return Codes.BadArguments;
        }

        var consent = Consent(args);
        // Enforced only for real runs, so a dry run carrying both switches still prints its plan.
        if (!dryRun && consent.ContinueWithoutRestorePoint && CliParser.HasFlag(args, "--accept-high-risk"))
        {
            _host.Error.WriteLine("--continue-without-restore-point can't be used with high-risk tweaks: they always need a restore point.");
            return Codes.BadArguments;
        }

        // Built once from the flags; RunApply may replace it after a typed Y so later
        // confirmations see a yes.
        var confirmations = new CliConfirmationService(consent, _host);

        // One flag lifts the Windows Server check for one dry run.
        var ignoreOsGate = dryRun && CliParser.HasFlag(args, "--diagnostic-ignore-os-gate");
        if (ignoreOsGate)
        {
            _host.Out.WriteLine("[diagnostic] --diagnostic-ignore-os-gate: the Windows Server check is ignored for this dry run only.");
        }

        // Engines created with true as the second argument are used here for planning and
        // catalogue reads; every write below goes through one created with false.
        var reader = _engines.Create(confirmations, true, ignoreOsGate);
        var system = _engines.System();

        IReadOnlyList<TweakId> ids;
        ResolvedProfile? profile = null;
        Dictionary<TweakId, string> options;
        string? profileId;
        // Checked case-insensitively on the trimmed target, ahead of TryResolve, which lowercases
        // its input and refuses a custom: id outright.
        if (target.Trim().StartsWith("custom:", StringComparison.OrdinalIgnoreCase))
        {
            // A custom profile: freeze it the way the app's Deploy button
            // freezes the Profiles page, and say what actually runs.
            var custom = _engines.FindCustomProfile(target.Trim());
            if (custom is null)
            {
                // [7..] drops the seven characters of "custom:", so "custom:Gaming" is reported as
                // 'Gaming'.
                _host.Error.WriteLine("There's no saved profile called '" + target.Trim()[7..] + "'. Your saved profiles are on the Profiles page in the app.");
                return Codes.BadArguments;
            }

            // ToRequest yields the request plus the ids this build won't include; those are listed
            // below instead of failing the command.
            var resolved = custom.ToRequest(reader.Tweaks);
            ids = resolved.Request.Tweaks;
            // A null option set becomes an empty dictionary, the same shape TryResolve hands back.
            options = resolved.Request.Options is null ? new Dictionary<TweakId, string>() : resolved.Request.Options.ToDictionary();
            profileId = custom.Id;
            _host.Out.WriteLine($"Your profile \"{custom.Name}\" ({ids.Count} tweak(s)).");
            if (resolved.LeftOut.Count > 0)
            {
                _host.Out.WriteLine("Left out (not offered in a profile by this version): " + string.Join(", ", resolved.LeftOut));
            }
        }

        else if (!TryResolve(target, reader.Tweaks, system, out ids, out profile, out options, out var error, reader.Plan, _engines.Drives))
        {
            // TryResolve sets error on every path that returns false, so there is always a message
            // to print here.
            _host.Error.WriteLine(error);
            return Codes.BadArguments;
        }
        else
        {
            // Null for a plain tweak list, so the request then carries no profile id.
            profileId = profile?.Profile.Id;
        }

        // ignoreOsGate goes on only so the rendered plan can mention it.
        return RunApply(args, dryRun, consent, confirmations, reader, system, ids, profile, options, profileId, ignoreOsGate);
    }

    /// <summary>
    /// Gates run in this order and the first that trips ends the command: recovery (real runs
    /// only), plan and print, dry-run exit, blockers, pending update, empty plan, licence,
    /// high-risk consent, BitLocker, confirmation. The writing engine is created only after all of
    /// them pass.
    /// </summary>
    private int RunApply(IReadOnlyList<string> args, bool dryRun, CliConsent consent, CliConfirmationService confirmations, TweakEngine reader, SystemInfo system, IReadOnlyList<TweakId> resolvedIds, ResolvedProfile? profile, Dictionary<TweakId, string> options, string? profileId, bool ignoreOsGate)
    {
        // Reassigned below when tweaks needing a person are dropped; resolvedIds stays as given.
        var ids = resolvedIds;

        // Tweaks that need someone at the PC to confirm the mouse and
        // keyboard still work stay out of a run nobody is watching.
        var needsYou = reader.Tweaks.Where(t => ids.Contains(t.Id) && t.Flags.HasFlag(TweakFlags.NeedsKeepChangesCheck)).ToList();
        if (needsYou.Count > 0 && !_host.IsInteractive)
        {
            // Keeps every id not in needsYou, in its original order.
            ids = ids.Where(id => needsYou.All(t => t.Id != id)).ToList();
            _host.Out.WriteLine("Left out (needs you at the PC to confirm your mouse and keyboard still work): " + string.Join(", ", needsYou.Select(t => t.Id.Value)) + ". Use the app, or run the command without redirecting output so the app opens its own window.");
        }

        if (!dryRun)
        {
            // Recovery uses its own writing engine and runs before planning, so the plan is built
            // against the settled state. Passing false means --recover or --recover-keep must be
            // given.
            var recovered = Recover(_engines.Create(confirmations, false, false), args, false);
            if (recovered is not null)
            {
                return recovered.Value;
            }
        }

        // An empty options dictionary is sent as null.
        var plan = Wait(reader.PlanApplyAsync(new ApplyRequest(ids, profileId, options.Count > 0 ? options : null), CancellationToken.None));
        // Printed before every gate below, so each refusal can point at the plan shown above.
        _host.Out.Write(CliPlanText.Render(plan, system, dryRun, profile, ignoreOsGate));
        if (dryRun)
        {
            return Codes.Ok;
        }

        // The plan's own blocker wins; the system-wide one is consulted only when the plan has
        // none.
        var blocker = plan.Blocker ?? system.GlobalBlocker();
        if (blocker is not null)
        {
            _host.Error.WriteLine(blocker);
            return Codes.Blocked;
        }

        // The first tweak skipped for a pending update is enough to stop the whole run.
        if (plan.Skipped.FirstOrDefault(s => s.Reason == SkipReason.WaitingForUpdate) is { } pending)
        {
            // An update is still pending: stop, so the command isn't
            // reported as Done over what never ran.
            _host.Error.WriteLine(pending.Id + ": " + pending.Text);
            return Codes.Blocked;
        }

        if (plan.IsEmpty)
        {
            // BlockedByPlan only when every skip is a plan-tier one; a mix of reasons, or no skips
            // at all, falls through to "Nothing to change" with Ok.
            if (plan.Skipped.Count > 0 && plan.Skipped.All(s => s.Reason == SkipReason.RequiresPlan))
            {
                _host.Error.WriteLine("These need Plus or Premium (" + plan.Skipped[0].Text + "). Buy or enter a licence on the app's Upgrade screen. Undo always works.");
                return Codes.BlockedByPlan;
            }

            _host.Out.WriteLine("Nothing to change.");
            return Codes.Ok;
        }

        // Checked after the empty-plan exit, so a run with nothing to do never asks for the
        // licence.
        if (!_engines.EulaAccepted && !CliParser.HasFlag(args, "--accept-eula"))
        {
            _host.Error.WriteLine("Accept the licence agreement first: open the app once, or add --accept-eula.");
            return Codes.Blocked;
        }

        if (CliParser.HasFlag(args, "--accept-eula"))
        {
            _host.Out.WriteLine("By using --accept-eula you accept EULA.txt. Use at your own risk; every change can be undone from the app or with --revert-all.");
        }

        // Each high-risk tweak whose id isn't in the accepted set is collected. Example: a and b
        // are high risk and --accept-high-risk a was given, so only b is named and the run stops.
        var unaccepted = plan.Tweaks.Where(t => t.EffectiveRisk == Risk.High && !consent.AcceptHighRisk.Contains(t.Id.Value)).ToList();
        if (unaccepted.Count > 0)
        {
            _host.Error.WriteLine("High-risk tweak(s) need --accept-high-risk " + string.Join(',', unaccepted.Select(t => t.Id.Value)) + " after reading their downsides above.");
            return Codes.Blocked;
        }

        // Boot settings are what BitLocker watches. So: say so, and refuse
        // to run into a recovery-key prompt at the next boot unless the
        // caller asked for the pause or took the risk with their recovery
        // key in hand.
        var suspendBitLocker = CliParser.HasFlag(args, "--suspend-bitlocker");
        // Contradictory switches are refused before BitLocker's state is read.
        if (suspendBitLocker && CliParser.HasFlag(args, "--no-suspend-bitlocker"))
        {
            _host.Error.WriteLine("Use either --suspend-bitlocker or --no-suspend-bitlocker, not both.");
            return Codes.BadArguments;
        }

        var bootTweaks = plan.Tweaks.Where(t => reader.Find(t.Id) is { } bt && bt.Flags.HasFlag(TweakFlags.TouchesBootConfiguration)).Select(t => t.Id.Value).ToList();
        // BitLocker is read only when the plan contains at least one boot-configuration tweak.
        var bootTweaksPending = bootTweaks.Count > 0 && reader.ReadBitLocker().NeedsPause;
        // Either switch lets the run go on; --no-suspend-bitlocker only means no pause is
        // attempted afterwards.
        if (bootTweaksPending && !suspendBitLocker && !CliParser.HasFlag(args, "--no-suspend-bitlocker"))
        {
            _host.Error.WriteLine(string.Join(", ", bootTweaks) + " change(s) boot settings and BitLocker is on (or couldn't be checked). Add --suspend-bitlocker to pause it for the next restart (recommended; then restart soon), or --no-suspend-bitlocker if you have your recovery key ready (aka.ms/myrecoverykey).");
            return Codes.Blocked;
        }

        // A single tweak outside any profile, not moderate risk and without a network-drop side
        // effect runs without asking. Any one of those conditions needs --yes or a typed Y.
        if (!consent.Yes && (plan.Tweaks.Count > 1 || profile is not null
            || plan.Tweaks.Any(t => t.EffectiveRisk == Risk.Moderate)
            || plan.Tweaks.Any(t => t.SideEffects.Any(s => s.Kind == SideEffectKind.NetworkDrop))))
        {
            // A null reply (no input) trims to null and compares unequal to "y", so it blocks like
            // any other answer.
            if (!string.Equals(_host.Prompt("Apply these changes? Type Y and press Enter: ")?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
            {
                _host.Error.WriteLine("Add --yes to confirm these changes (the plan is printed above).");
                return Codes.Blocked;
            }

            // Consent and the confirmation service are rebuilt so the writer created next answers
            // its own confirmations with yes.
            consent = consent with { Yes = true };
            confirmations = new CliConfirmationService(consent, _host);
        }

        var writer = _engines.Create(confirmations, false, false);
        var result = Wait(writer.ExecuteAsync(plan, ExecuteOptions.Default, null, CancellationToken.None));

        // Pausing needs at least one boot tweak that actually came back Applied; outcome ids are
        // compared as strings against the Id.Value list.
        if (bootTweaksPending && suspendBitLocker && result.Outcomes.Any(o => o.Kind == OutcomeKind.Applied && bootTweaks.Contains(o.Id)))
        {
            PauseBitLocker(writer);
        }

        // Completing a Quick Optimise profile run leaves an account of it, the
        // way the app's Quick Optimise page does. Only runs called with the
        // profile id come through here, so a hand-built --apply of the same
        // tweaks is not recorded.
        var quick = profile?.Quick;
        // FpsCap and plain tweak lists pass no profile, so only profile runs with a Quick Optimise
        // plan are recorded.
        if (quick is not null)
        {
            RecordQuickOptimise(result, quick, writer.Time);
        }

        // Finish also reports any refusal the confirmations recorded during execution.
        return Finish(result, confirmations);
    }

    // As the app's page: keep this PC's last completed profile run. A save
    // failure here is noted and left at that: the change itself happened.
    private void RecordQuickOptimise(EngineRunResult result, QuickOptimisePlan quick, TimeProvider time)
    {
        // With no store configured nothing is recorded and nothing is said.
        var store = _engines.QuickOptimiseHistory;
        if (store is null)
        {
            return;
        }

        // Outcome ids that don't parse as TweakId are dropped by OfType.
        var applied = result.Outcomes.Where(o => o.Kind == OutcomeKind.Applied).Select(o => TweakId.TryParse(o.Id, out var id) ? (TweakId?)id : null).OfType<TweakId>().ToList();
        // A run where nothing applied leaves the stored history as it was.
        if (applied.Count == 0)
        {
            return;
        }

        try
        {
            // A missing history starts empty for the current version; WithRun receives the applied
            // ids and the plan's full change list. Only I/O and access errors are caught, anything
            // else propagates.
            var history = (store.Load() ?? QuickOptimiseHistory.Empty(ProductInfo.Version)).WithRun(applied, quick.AllChanges, time.GetUtcNow(), ProductInfo.Version);
            store.Save(history);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _host.Error.WriteLine("Note: Quick Optimise's history couldn't be saved (" + e.Message + "). Home won't show this run.");
        }
    }

    private void PauseBitLocker(TweakEngine writer)
    {
        // Stated, not asked: it's what the switch says, and naming the result
        // line by line is how a command line user knows it held.
        var failure = writer.PauseBitLockerForNextRestart();
        // A null return means the pause held; any text is the reason it didn't.
        _host.Out.WriteLine(failure is not null
            ? "BitLocker couldn't be paused (" + failure + "). Have your recovery key ready (aka.ms/myrecoverykey) before you restart."
            : "BitLocker is paused until your next restart. Restart soon: until then, anyone with physical access could read this drive.");
    }

    // The one door that changes a game setting from here, and it goes through
    // the same engine the app does. A machine without NVIDIA gets the hand
    // steps instead.
    public int FpsCap(CliParseResult parsed)
    {
        var args = parsed.Arguments;
        // The value is parsed through FrameCap.TryParse: one range check, in
        // one place.
        if (!FrameCap.TryParse(CliParser.GetOption(args, "--fps-cap"), out var fps))
        {
            _host.Error.WriteLine("Usage: --fps-cap <20-1000|unlimited> [--game <exe or full path>]");
            return Codes.BadArguments;
        }

        var game = CliParser.GetOption(args, "--game");
        // --game is optional; when given it must pass GameExe.IsValid, whose message is shown
        // unchanged.
        if (game is not null && !GameExe.IsValid(game, out var gameError))
        {
            _host.Error.WriteLine(gameError);
            return Codes.BadArguments;
        }

        var consent = Consent(args);
        var confirmations = new CliConfirmationService(consent, _host);
        // Planning engine; the Windows Server check is never lifted for this command.
        var reader = _engines.Create(confirmations, true, false);
        var system = _engines.System();

        // Only physical adapters count towards the vendor checks below.
        var gpus = system.Gpus.Where(g => g.IsPhysical).ToList();
        var nvidia = gpus.Any(g => g.Vendor == GpuVendor.Nvidia);
        // With an NVIDIA card, the engine's own Unavailable text decides; null lets the command
        // continue to the driver setting.
        var noNvidia = nvidia ? reader.Machine.Nvidia.Unavailable : "No NVIDIA graphics card was found on this PC.";
        if (noNvidia is not null)
        {
            _host.Error.WriteLine(noNvidia + " The driver's frame cap can't be set from here; set it by hand:");
            var processName = game is null ? null : KnownGames.NameFor(game);
            // Manual steps are chosen by vendor: NVIDIA (with the game's process name) when a card
            // exists but can't be used, AMD when any AMD adapter exists, otherwise Intel,
            // including a PC with no physical adapter.
            var steps = nvidia ? DriverSteps.Nvidia(fps, processName)
                : gpus.Any(g => g.Vendor == GpuVendor.Amd) ? DriverSteps.Amd(fps)
                : DriverSteps.Intel(fps);
            for (var i = 0; i < steps.Count; i++)
            {
                // Numbered from 1; Invariant keeps the digits independent of the culture.
                _host.Out.WriteLine(FormattableString.Invariant($"  {i + 1}. {steps[i]}"));
            }

            // Blocked even after printing the steps, since nothing was changed.
            return Codes.Blocked;
        }

        var dryRun = CliParser.HasFlag(args, "--dry-run");
        var id = FrameCapTweaks.NvidiaMaxFrameRate.Id;
        // The cap and game are folded into one option string on the single NVIDIA frame-rate
        // tweak.
        var options = new Dictionary<TweakId, string> { [id] = new NvidiaCapOption(fps, game).ToOption() };
        // Same gates as --apply with one tweak and no profile, so the Y prompt appears only when
        // that tweak is moderate risk or drops the network.
        return RunApply(args, dryRun, consent, confirmations, reader, system, [id], null, options, null, false);
    }

    public int RevertAll(CliParseResult parsed)
    {
        var args = parsed.Arguments;
        var dryRun = CliParser.HasFlag(args, "--dry-run");
        var consent = Consent(args);
        var confirmations = new CliConfirmationService(consent, _host);
        var system = _engines.System();

        // Planned and shown before the recovery check, so a --dry-run
        // changes nothing.
        var plan = Wait(_engines.Create(confirmations, true, false).PlanRevertAsync(RevertRequest.Everything, CancellationToken.None));
        // Rendered without a profile or Windows Server note.
        _host.Out.Write(CliPlanText.Render(plan, system, dryRun));
        if (dryRun)
        {
            return Codes.Ok;
        }

        var writer = _engines.Create(confirmations, false, false);
        // true: undo puts the originals back without --recover being given; --recover-keep still
        // keeps the interrupted change.
        var recovered = Recover(writer, args, true);
        if (recovered is not null)
        {
            return recovered.Value;
        }

        // After recovery, an empty plan is read again before saying there's
        // nothing to undo.
        if (plan.IsEmpty)
        {
            // Planned again with the writer, since recovery ran after the first plan was built.
            plan = Wait(writer.PlanRevertAsync(RevertRequest.Everything, CancellationToken.None));
            if (plan.IsEmpty)
            {
                _host.Out.WriteLine("Nothing to undo.");
                return Codes.Ok;
            }
        }

        // Only a Y answer changes anything: it rebuilds the confirmations with yes and a writer
        // that uses them; any other answer continues with the consent as given.
        if (!consent.Yes && string.Equals(_host.Prompt("Undo everything listed above? Type Y and press Enter: ")?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
        {
            confirmations = new CliConfirmationService(consent with { Yes = true }, _host);
            writer = _engines.Create(confirmations, false, false);
        }

        // --restore-changed travels as the first ExecuteOptions value.
        var result = Wait(writer.ExecuteAsync(plan, new ExecuteOptions(consent.RestoreChanged, false), null, CancellationToken.None));

        // Read from the writer after execution; this only pauses or advises, it never changes the
        // exit code.
        if (writer.GetBitLockerAdvice().BootChangePending)
        {
            // Undo put boot settings back too: pause BitLocker if asked to,
            // or say so.
            if (CliParser.HasFlag(args, "--suspend-bitlocker"))
            {
                PauseBitLocker(writer);
            }
            else
            {
                _host.Out.WriteLine("Boot settings were put back. Restart from the app, or pause BitLocker yourself, before restarting (or add --suspend-bitlocker).");
            }
        }

        return Finish(result, confirmations);
    }

    public int Report(CliParseResult parsed)
    {
        // --format wins when given; otherwise the --out extension decides: html or htm gives html,
        // json gives json, anything else or no --out gives txt. --format is compared as typed, so
        // only lowercase names pass.
        var format = CliParser.GetOption(parsed.Arguments, "--format") ?? (Extension(CliParser.GetOption(parsed.Arguments, "--out")) is "html" or "htm" ? "html" : Extension(CliParser.GetOption(parsed.Arguments, "--out")) is "json" ? "json" : "txt");
        if (format is not "txt" and not "html" and not "json")
        {
            _host.Error.WriteLine("Unknown --format '" + format + "'. Use txt, html or json.");
            return Codes.BadArguments;
        }

        // Built only so the engine has a confirmation service; the engine is a planning one and
        // nothing is written.
        var consent = Consent(parsed.Arguments);
        // All three formats carry the same ChangeReport: the JSON is that
        // object's own shape, scrubbed by PrivacyRedactor.
        var report = Wait(_engines.Create(new CliConfirmationService(consent, _host), true, false).BuildReportAsync(CancellationToken.None));
        // Text and HTML come from the report's own methods; JSON is serialised indented, scrubbed,
        // and given a trailing newline.
        _host.Out.Write(format switch
        {
            "html" => report.ToHtml(),
            "json" => PrivacyRedactor.Scrub(System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })) + Environment.NewLine,
            _ => report.ToText(),
        });

        return Codes.Ok;
    }

    // An interrupted earlier change is settled before any new one: its
    // original values are put back, it's kept with --recover-keep, or the
    // command stops and says why.
    private int? Recover(TweakEngine writer, IReadOnlyList<string> args, bool impliedRecover)
    {
        // A null return tells the caller to carry on.
        var pending = Wait(writer.GetRecoveryStateAsync(CancellationToken.None));
        if (!pending.IsNeeded)
        {
            return null;
        }

        var keep = CliParser.HasFlag(args, "--recover-keep");
        // --recover-keep wins when both --recover and --recover-keep are given.
        if (!keep && !impliedRecover && !CliParser.HasFlag(args, "--recover"))
        {
            _host.Error.WriteLine("An earlier change was interrupted. Add --recover to put its original values back (recommended), or --recover-keep to keep it as it is.");
            foreach (var item in pending.Items)
            {
                _host.Error.WriteLine("  " + item.Name + ": " + item.Description);
            }

            return Codes.Blocked;
        }

        var result = Wait(writer.RecoverAsync(keep ? RecoveryChoice.KeepAsIs : RecoveryChoice.RestoreOriginal, CancellationToken.None));
        _host.Out.WriteLine(keep ? "Kept the interrupted change as it is." : "Put back the original values of the interrupted change.");
        _host.Out.Write(CliPlanText.Outcomes(result));
        // Completed, NothingToDo and CompletedWithIssues let the caller continue; any other status
        // ends the command with MapStatus's code, with no refusal involved.
        return result.Status is EngineRunStatus.Completed or EngineRunStatus.NothingToDo or EngineRunStatus.CompletedWithIssues
            ? null
            : MapStatus(result, null);
    }

    private int Finish(EngineRunResult result, CliConfirmationService confirmations)
    {
        // Outcomes are printed first, then the refusal, then the exit line.
        _host.Out.Write(CliPlanText.Outcomes(result));
        if (confirmations.Refusal is { } refusal)
        {
            _host.Error.WriteLine(refusal.Message);
        }

        var code = MapStatus(result, confirmations.Refusal?.Code);
        // RebootRequired still reads "Done.", since the change itself went through.
        _host.Out.WriteLine(code is Codes.Ok or Codes.RebootRequired
            ? "Done."
            : FormattableString.Invariant($"Finished with exit code {code}."));
        return code;
    }

    /// <summary>
    /// CompletedWithIssues counts as success only when nothing was refused and every outcome is a
    /// benign kind. BackupFailed after something applied is RunFailed; before anything applied it
    /// is NoRestorePoint.
    /// </summary>
    private static int MapStatus(EngineRunResult result, int? refusal) => result.Status switch
    {
        EngineRunStatus.Completed => result.RestartNeeded ? Codes.RebootRequired : Codes.Ok,
        EngineRunStatus.NothingToDo => Codes.Ok,
        EngineRunStatus.CompletedWithIssues when refusal is null && result.Outcomes.All(o => o.Kind is OutcomeKind.Applied or OutcomeKind.AlreadyInState or OutcomeKind.Skipped or OutcomeKind.Recovered or OutcomeKind.Reverted) => result.RestartNeeded ? Codes.RebootRequired : Codes.Ok,
        EngineRunStatus.CompletedWithIssues => refusal ?? Codes.RunFailed,
        EngineRunStatus.Cancelled => refusal ?? Codes.Blocked,
        EngineRunStatus.Busy => Codes.AlreadyRunning,
        EngineRunStatus.BackupFailed => result.Outcomes.Any(o => o.Kind == OutcomeKind.Applied) ? Codes.RunFailed : Codes.NoRestorePoint,
        EngineRunStatus.SafeMode or EngineRunStatus.RecoveryPending or EngineRunStatus.NotElevated or EngineRunStatus.ServerEdition => Codes.Blocked,
        _ => Codes.UnknownError,
    };

    /// <summary>
    /// High-risk ids are split on commas, trimmed, emptied entries dropped and lowercased: "A.b,
    /// ,c" gives {"a.b", "c"}.
    /// </summary>
    private static CliConsent Consent(IReadOnlyList<string> args) => new(
        CliParser.HasFlag(args, "--yes"),
        (CliParser.GetOption(args, "--accept-high-risk") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => s.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal),
        CliParser.HasFlag(args, "--continue-without-restore-point"),
        CliParser.HasFlag(args, "--enable-system-protection"),
        CliParser.HasFlag(args, "--restore-changed"));

    // Tweak id prefixes that can't be applied from the command line.
    private static readonly string[] NotFromCli = ["action.", "clean.", "game.", "app."];

    /// <summary>
    /// Same resolution for callers that don't need the options; no drive list is passed.
    /// </summary>
    internal static bool TryResolve(string target, IReadOnlyList<ITweak> tweaks, SystemInfo system, out IReadOnlyList<TweakId> ids, out ResolvedProfile? profile, out string? error, TweakTier plan = TweakTier.Premium) => TryResolve(target, tweaks, system, out ids, out profile, out _, out error, plan, drives: null);

    internal static bool TryResolve(string target, IReadOnlyList<ITweak> tweaks, SystemInfo system, out IReadOnlyList<TweakId> ids, out ResolvedProfile? profile, out Dictionary<TweakId, string> options, out string? error, TweakTier plan = TweakTier.Premium, Func<IReadOnlyList<DriveFact>>? drives = null)
    {
        ids = [];
        profile = null;
        error = null;
        options = new Dictionary<TweakId, string>();
        // Example: "A.b, ,C.d" becomes ["a.b", "c.d"]; a target of only commas leaves no parts and
        // ends in "No tweak IDs given."
        var parts = target.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(p => p.ToLowerInvariant()).ToList();
        // A single part with no dot is taken as a profile id; anything else is a tweak list.
        if (parts.Count == 1 && !parts[0].Contains('.', StringComparison.Ordinal))
        {
            // A profile id arrives lowercase already.
            var id = parts[0];
            if (id.StartsWith("custom:", StringComparison.Ordinal))
            {
                error = "Custom profiles are saved in the app and applied with --apply custom:<name>.";
                return false;
            }

            // Exact match against the lowercased id; a miss may suggest the nearest built-in
            // profile.
            if (BuiltInProfiles.All.All(p => p.Id != id))
            {
                error = $"Unknown profile '{id}'.{DidYouMean(id, BuiltInProfiles.All.Select(p => p.Id))} Run --list-profiles.";
                return false;
            }

            // The drive list is fetched only for Quick Optimise, and only when a callback was
            // supplied.
            profile = ProfileResolver.Resolve(id, system, tweaks, plan, id == QuickOptimisePlanner.ProfileId ? drives?.Invoke() : null);
            // A Quick Optimise profile takes its ids and options from its defaults instead of
            // profile.Included.
            if (profile.Quick is { } quick)
            {
                // Quick Optimise's own defaults, chosen details included.
                var request = QuickOptimisePlan.Request(quick.Defaults);
                ids = request.Tweaks.ToList();
                options = request.Options?.ToDictionary() ?? new Dictionary<TweakId, string>();
                return true;
            }

            ids = profile.Included.Select(t => t.Id).ToList();
            return true;
        }

        var resolved = new List<TweakId>();
        // Identical parts collapse to one: "a.b,a.b" resolves a.b once.
        foreach (var part in parts.Distinct(StringComparer.Ordinal))
        {
            // Checked on the whole part, before any =value is split off.
            if (NotFromCli.Any(prefix => part.StartsWith(prefix, StringComparison.Ordinal)))
            {
                error = "'" + part + "' isn't available from the command line in this version. Use the app.";
                return false;
            }

            // A choice value rides along on the id itself: --apply <id>=<value>.
            var parsed = part.Split('=', 2);
            // Split at the first '=', so "x.y=a=b" gives id "x.y" and value "a=b"; the value is
            // already lowercased.
            var idText = parsed.Length == 2 ? parsed[0] : part;
            var tweak = tweaks.FirstOrDefault(t => t.Id.Value == idText);
            if (tweak is null)
            {
                error = $"Unknown tweak '{idText}'.{DidYouMean(idText, tweaks.Select(t => t.Id.Value))} Run --list-tweaks.";
                return false;
            }

            // A choice outside the catalogue's set is refused here, instead
            // of reaching the writer and failing inside it.
            if (tweak.Choice is { } choice)
            {
                // null is passed when no value was given, leaving Find to decide whether that is
                // acceptable.
                var chosen = choice.Find(parsed.Length == 2 ? parsed[1] : null);
                if (chosen is null)
                {
                    // Three messages: free-form with a value uses the choice's own refusal;
                    // free-form without one asks for a value plus any hint; a fixed set lists its
                    // values.
                    error = choice.FreeForm
                        ? (parsed.Length == 2 ? choice.Refusal(parsed[1])! : $"'{idText}' needs a value: {idText}=<value>.{(choice.Hint is null ? string.Empty : " " + choice.Hint)}")
                        : $"'{idText}' needs a choice: {idText}=<{string.Join("|", choice.Values.Select(v => v.Value))}> (choices: {string.Join(", ", choice.Values.Select(v => v.Value))}).";
                    return false;
                }

                // Stored under the tweak id and sent with the request as its option.
                options[tweak.Id] = chosen.Value;
            }
            else if (parsed.Length == 2)
            {
                // A value on a tweak without a choice is refused rather than ignored.
                error = "'" + idText + "' doesn't take an option.";
                return false;
            }

            resolved.Add(tweak.Id);
        }

        ids = resolved;
        // When nothing resolved, the assignment sets error and the whole expression is still
        // false.
        return resolved.Count > 0 || (error = "No tweak IDs given.") is null && false;
    }

    private static string DidYouMean(string input, IEnumerable<string> candidates)
    {
        // Picks the candidate with the smallest distance; OrderBy is stable, so ties keep
        // candidate order. No candidates yields a default tuple whose null best suggests nothing.
        var (best, distance) = candidates.Select(c => (c, Distance: Distance(input, c))).OrderBy(x => x.Distance).FirstOrDefault();
        // Threshold is at least 3 edits: a 12-character input allows 4, a 6-character one allows
        // 3.
        return best is not null && distance <= Math.Max(3, input.Length / 3) ? " Did you mean '" + best + "'?" : string.Empty;
    }

    // The classic full matrix: candidate ids are short, and O(a·b) over
    // those lengths is nothing.
    private static int Distance(string a, string b)
    {
        // d[i, j] holds the edit distance between the first i characters of a and the first j of
        // b.
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++)
        {
            d[i, 0] = i;
        }

        for (var j = 0; j <= b.Length; j++)
        {
            d[0, j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            for (var j = 1; j <= b.Length; j++)
            {
                // Deletion, insertion or substitution, whichever is cheapest; "clean" against
                // "clear" ends at 1.
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
        }

        return d[a.Length, b.Length];
    }

    private static string Extension(string? file)
    {
        // A null file gives -1, so no extension.
        var dot = file?.LastIndexOf('.') ?? -1;
        // A dot before the last slash or backslash is in a folder name: "dir.v2/report" gives
        // empty, "out/Report.HTML" gives "html".
        return dot < 0 || dot <= file!.LastIndexOfAny(['\\', '/']) ? string.Empty : file[(dot + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// Blocks on the task; GetResult rethrows the task's own exception rather than an
    /// AggregateException.
    /// </summary>
    private static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();
}
