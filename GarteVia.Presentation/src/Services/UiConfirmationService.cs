/*
 * Builds the confirmation dialogs for tweaks, plans, restarts, network drops, undo, cleaning and
 * one-shot actions, and turns the button the user presses back into a ConfirmationAnswer.
 * ConfirmAsync runs three steps: Build makes a DialogModel from the request, the injected
 * presenter shows it and returns a DialogOutcome, and Map reads that outcome against the same
 * request. Build and Map are static and pure, so each request type's content and its button
 * meaning can be checked without a window. The two must agree: a button Build leaves null can
 * never be reported, and Map gives each button a meaning only for the request types whose dialogs
 * show it.
 */
using GarteVia.Core.Actions;
using GarteVia.Core.Cleaning;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Confirmation prompts. Every branch is decidable without a real screen, which
/// matters because confirmation is a safety mechanism, not a cosmetic one.
/// </summary>
public sealed class UiConfirmationService : IConfirmationService
{
    /// <summary>
    /// Passed as the same argument to both the High-risk and Extreme dialogs. The presenter decides
    /// how it is used, and Map copies the outcome's ShownFor into the answer for the caller.
    /// </summary>
    public static readonly TimeSpan HighRiskWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The only collaborator and the only part that touches a screen. Everything else in the class
    /// is static.
    /// </summary>
    private readonly IDialogPresenter presenter;

    public UiConfirmationService(IDialogPresenter presenter)
    {
        this.presenter = presenter;
    }

    /// <summary>
    /// Used both in the Extreme body text and as the dialog's TypePhrase, so the instruction the
    /// user reads always names the exact text the dialog checks for.
    /// </summary>
    private static string TypedPhrase => "I UNDERSTAND";

    public async ValueTask<ConfirmationAnswer> ConfirmAsync(
        ConfirmationRequest request,
        CancellationToken cancellationToken)
    {
        // Build and Map do not reject null. A null request matches no typed arm in either switch,
        // so without this check it would get the generic "Continue?" dialog, and Primary would map
        // to Confirm.
        ArgumentNullException.ThrowIfNull(request);

        var model = Build(request);
        // Nothing after the await needs the caller's context, because Map is a static function of
        // its two arguments.
        var outcome = await presenter.ShowAsync(model, cancellationToken).ConfigureAwait(false);
        return Map(request, outcome);
    }

    /// <summary>
    /// Turns the user's button into an answer. Extracted so the mapping can be
    /// tested for every request type without opening a window.
    /// </summary>
    public static ConfirmationAnswer Map(ConfirmationRequest request, DialogOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // Arm order matters. The typed arms come before the generic Primary arm, so their buttons
        // carry their own meanings. A network prompt with CanApplyNow false has a null Primary
        // button in Build, and here only Secondary counts, giving ApplyAtNextRestart. A
        // RestartConfirmation with CanPause false skips its arm and reaches the generic one. Only
        // the generic Primary arm copies Acknowledged, ShownFor and Typed into the answer, so
        // these are set only for dialogs outside the typed arms. Any other button, including a
        // dismissal, becomes Cancel.
        return request switch
        {
            // "Cancel" means don't apply – never *continue*.
            RestorePointUnavailableConfirmation => outcome.Button switch
            {
                DialogButton.Primary => new ConfirmationAnswer(ConfirmationChoice.EnableProtectionAndCreate, false, default, null),
                DialogButton.Secondary => new ConfirmationAnswer(ConfirmationChoice.ContinueWithout, false, default, null),
                _ => ConfirmationAnswer.Cancel,
            },

            RevertConflictConfirmation => outcome.Button == DialogButton.Primary
                ? new ConfirmationAnswer(ConfirmationChoice.Confirm, false, default, null)
                : ConfirmationAnswer.Cancel,

            NetworkInterruptionConfirmation network => (network.CanApplyNow, outcome.Button) switch
            {
                (true, DialogButton.Primary) => new ConfirmationAnswer(ConfirmationChoice.Confirm, false, default, null),
                (_, DialogButton.Secondary) => new ConfirmationAnswer(ConfirmationChoice.ApplyAtNextRestart, false, default, null),
                _ => ConfirmationAnswer.Cancel,
            },

            RestartConfirmation restart when restart.CanPause => outcome.Button switch
            {
                DialogButton.Primary => new ConfirmationAnswer(ConfirmationChoice.PauseAndRestart, false, default, null),
                DialogButton.Secondary => new ConfirmationAnswer(ConfirmationChoice.Confirm, false, default, null),
                _ => ConfirmationAnswer.Cancel,
            },

            _ when outcome.Button == DialogButton.Primary => new ConfirmationAnswer(
                ConfirmationChoice.Confirm,
                outcome.Acknowledged,
                outcome.ShownFor,
                outcome.Typed),

            _ => ConfirmationAnswer.Cancel,
        };
    }

    /// <summary>
    /// Maps a request onto something to show. Kept public so the dialog content
    /// can be reviewed and tested independently of any window.
    /// </summary>
    public static DialogModel Build(ConfirmationRequest request)
    {
        // The first matching arm wins. The guarded OneShotActionConfirmation arm must stay above
        // the unguarded one: it takes any batch with at least one plan whose Id neither starts
        // with "clean." nor equals "action.recycle-bin", and only batches made up entirely of
        // cleaning plans reach the "Clean" wording. The RestorePointUnavailable,
        // NetworkInterruption and Restart dialogs set Primary or Secondary to null when their
        // flags rule out that choice. A null request, or an unknown one, gets the generic
        // OK/Cancel dialog from the discard arm.
        return request switch
        {
            PlanPreviewConfirmation preview => Preview(preview.Plan),

            // How a Moderate tweak asks: say what it does, then apply.
            ModerateConfirmation review => new DialogModel(
                Loc.T($"Apply \"{Loc.T(review.Tweak.Name)}\"?"),
                review.Tweak.Summary != null
                    ? Loc.T(review.Tweak.Summary)
                    : Loc.T("This is a Moderate-risk change. Here is exactly what it does."),
                new[]
                {
                    ShortWhatCanHappen(review.Tweak),
                    MoreSideEffects(review.Tweak),
                    Changes(review.Tweak),
                },
                Loc.T("Apply"),
                null,
                Loc.T("Cancel"),
                false,
                null,
                default,
                Footer(review.Tweak.Restart == RestartKind.Restart),
                AutoCloseAfter: default,
                TypePhrase: null,
                false,
                Chips: Chips(review.Tweak)),

            HighRiskConfirmation high => new DialogModel(
                Loc.T($"High-risk change: {Loc.T(high.Tweak.Name)}"),
                Loc.T("Read the downsides before you continue. You can undo this later."),
                new[]
                {
                    WhatCanHappen(high.Tweak),
                    WhatItChanges(high.Tweak),
                    Downsides(high.Tweak),
                    Changes(high.Tweak)
                },
                Loc.T($"Apply {Loc.T(high.Tweak.Name)}"),
                null,
                Loc.T("Cancel – keep current setting"),
                IsDanger: true,
                Loc.T("I understand the downsides"),
                HighRiskWait,
                Footer(high.Tweak.Restart == RestartKind.Restart),
                Chips: Chips(high.Tweak)),

            // Extreme is deliberately heavier than High-risk: a gate you can
            // clear without reading would not be a gate.
            ExtremeConfirmation extreme => new DialogModel(
                Loc.T($"Extreme tweak: {Loc.T(extreme.Tweak.Name)}"),
                Loc.T($"This lowers a Windows protection or changes how the PC keeps time. Type {TypedPhrase} below to apply it. You can undo it later."),
                new[]
                {
                    WhatCanHappen(extreme.Tweak),
                    WhatItChanges(extreme.Tweak),
                    Downsides(extreme.Tweak),
                    Changes(extreme.Tweak),
                },
                Loc.T($"Apply {Loc.T(extreme.Tweak.Name)}"),
                null,
                Loc.T("Cancel – keep current setting"),
                IsDanger: true,
                AcknowledgeText: null,
                HighRiskWait,
                Footer(extreme.Tweak.Restart == RestartKind.Restart)
                    .Append(Loc.T("Read \"Extreme tweaks — read first\" in Settings if you haven't."))
                    .ToArray(),
                AutoCloseAfter: default,
                TypePhrase: TypedPhrase,
                true,
                Chips: Chips(extreme.Tweak)),

            RestorePointUnavailableConfirmation snapshot => new DialogModel(
                Loc.T(snapshot.CanEnableProtection
                    ? "System Protection is off"
                    : "No restore point could be created"),
                snapshot.Reason,
                new[]
                {
                    new DialogSection(
                        Loc.T("What this means"),
                        [
                            Loc.T("Your original settings are still backed up by Combo's Tweaks, so every tweak can still be undone."),
                            Loc.T("A restore point is an extra safety net from Windows."),
                            .. snapshot.CanContinue
                                ? Array.Empty<string>()
                                : new[]
                                {
                                    Loc.T("High-risk changes always need a restore point, so this one can't continue.")
                                }
                        ])
                },
                snapshot.CanEnableProtection ? Loc.T("Turn on System Protection and create one") : null,
                snapshot.CanContinue ? Loc.T("Continue without a restore point") : null,
                Loc.T("Cancel"),
                false),

            RevertConflictConfirmation conflict => new DialogModel(
                Loc.T("Some settings were changed outside Combo's Tweaks"),
                Loc.T("Something else changed these after Combo's Tweaks did. By default we keep the newer values."),
                new[]
                {
                    new DialogSection(
                        Loc.T("Changed since"),
                        conflict.Items.Select(
                            i => Loc.T(
                                $"{Loc.T(i.TweakName)}: {i.Description} (we set {i.WeSet}; before that it was {i.Original})")).ToList())
                },
                Loc.T("Restore my original anyway"),
                null,
                Loc.T("Skip these (keep newer)"),
                false),

            NetworkInterruptionConfirmation connection => new DialogModel(
                Loc.T("Your internet will drop briefly"),
                Loc.T("Your internet drops for about 5–15 seconds while the adapter restarts, so online games will disconnect. Close your games first."),
                new[]
                {
                    new DialogSection(Loc.T("Changes that need the adapter restart"), Translated(connection.TweakNames))
                },
                connection.CanApplyNow ? Loc.T("Apply now (brief disconnect)") : null,
                Loc.T("Apply at next restart"),
                Loc.T("Cancel"),
                false,
                null,
                default,
                connection.CanApplyNow
                    ? new[] { Loc.T("If your connection doesn't come back, the change is undone automatically.") }
                    : new[] { Loc.T("You're controlling this PC remotely, so the adapter isn't restarted now: you would lose the connection.") }),

            UndoTweaksConfirmation undo => new DialogModel(
                Loc.T(undo.TweakNames.Count, $"Undo the change {undo.Source} made?", $"Undo the {undo.TweakNames.Count} changes {undo.Source} made?"),
                Loc.T("Each one goes back to how it was before."),
                new[]
                {
                    new DialogSection(Loc.T("Undone"), Translated(undo.TweakNames))
                },
                Loc.T("Undo all"),
                null,
                Loc.T("Cancel"),
                false),

            KeepChangesConfirmation keep => new DialogModel(
                Loc.T("Do your mouse and keyboard still work?"),
                Loc.T("If you can click Keep, everything's fine. If you do nothing, the change is undone automatically."),
                new[]
                {
                    new DialogSection(Loc.T("Changed"), Translated(keep.TweakNames))
                },
                Loc.T("Keep changes"),
                null,
                Loc.T("Undo now"),
                false,
                null,
                AutoCloseAfter: keep.Countdown),

            // Actions other than cleaning can drop the internet for a moment, so
            // they say so; cleaning shows what it will remove.
            OneShotActionConfirmation action when action.Plans.Any(
                p => !p.Id.StartsWith("clean.", StringComparison.Ordinal)
                     && p.Id != "action.recycle-bin") => new DialogModel(
                Loc.T($"Run {ActionNames(action.Plans)}?"),
                Loc.T("This can't be undone."),
                action.Plans.Select(p => new DialogSection(Loc.T(p.Name), p.Locations)).ToList(),
                Loc.T("Run"),
                null,
                Loc.T("Cancel"),
                false,
                Footer: new[] { Loc.T("Your internet may drop for a few seconds.") }),

            OneShotActionConfirmation action => new DialogModel(
                action.Plans.Count == 1
                    ? Loc.T($"Clean \"{Loc.T(action.Plans[0].Name)}\"?")
                    : Loc.T(action.Plans.Count,
                        $"Clean {action.Plans.Count} item?",
                        $"Clean {action.Plans.Count} items?"),
                Loc.T("This can't be undone. Files changed in the last 24 hours, or in use, are always kept."),
                action.Plans.Select(p => new DialogSection(
                    p.Bytes is { } bytes
                        ? Loc.T(p.Count ?? 0,
                            $"{Loc.T(p.Name)} · {Bytes.Format(bytes)} in {p.Count} file",
                            $"{Loc.T(p.Name)} · {Bytes.Format(bytes)} in {p.Count} files")
                        : Loc.T(p.Name),
                    p.Locations)).ToList(),
                Loc.T("Clean"),
                null,
                Loc.T("Cancel"),
                false,
                Footer: new[] { Loc.T("Nothing here is personal: documents, pictures and downloads are never touched.") }),

            RestartConfirmation restart => Restart(restart),

            _ => new DialogModel(
                Loc.T("Confirm"),
                Loc.T("Continue?"),
                Array.Empty<DialogSection>(),
                Loc.T("OK"),
                null,
                Loc.T("Cancel"),
                false),
        };
    }

    /// <summary>
    /// Materialises into an array at once, passing each text through Loc.T, so the sections hold
    /// finished strings and no lazy query.
    /// </summary>
    private static string[] Translated(IEnumerable<string> texts)
        => texts.Select(t => Loc.T(t)).ToArray();

    /// <summary>
    /// Joins the localised names pairwise, left to right: A, B, C gives "A and B", then "A and B
    /// and C". Aggregate has no seed, so it needs at least one plan. Its only caller is the arm
    /// whose Any guard has already found one.
    /// </summary>
    private static string ActionNames(IEnumerable<ActionPlan> plans)
        => plans.Select(p => Loc.T(p.Name)).Aggregate((all, next) => Loc.T($"{all} and {next}"));

    /// <summary>
    /// The restart prompt, with BitLocker guidance when the system drive is
    /// protected by it.
    /// </summary>
    private static DialogModel Restart(RestartConfirmation r)
    {
        // Sections are added in display order: boot changes, then BitLocker. Either may be
        // missing, giving a dialog with no sections.
        var sections = new List<DialogSection>();

        if (r.BootChanges.Count > 0)
        {
            sections.Add(new DialogSection(
                Loc.T("Boot settings changed since Windows started"), Translated(r.BootChanges)));
        }

        // Uses the first recovery key ID only. Null when the list is empty.
        var keyId = r.BitLocker.RecoveryKeyIds.FirstOrDefault();
        // Shows at most the first 8 characters, upper-cased: "abcd1234-ef" becomes "ABCD1234", and
        // shorter IDs are shown whole. The leading space lets it attach straight after a sentence.
        // With no key, the empty string adds nothing.
        var showKeyId = keyId != null ? " " + Loc.T($"Recovery key ID: {keyId[..Math.Min(8, keyId.Length)].ToUpperInvariant()}.") : string.Empty;
        // There are three cases. A pausable restart gets the full BitLocker guidance. A
        // non-pausable one with a reason shows just that reason. Neither gets no BitLocker section
        // at all.
        if (r.CanPause)
        {
            sections.Add(new DialogSection(
                "BitLocker",
                new[]
                {
                    Loc.T("Your system drive is protected by BitLocker.") + showKeyId + " " + Loc.T("If Windows ever asks for the key, find it at aka.ms/myrecoverykey."),
                    Loc.T("Microsoft's default BitLocker settings don't check these boot settings, but some organisations' policies do. Pausing for one restart is insurance."),
                    Loc.T("BitLocker comes back on by itself after this restart.")
                }));
        }
        else if (r.PauseUnavailableReason is { } reason)
        {
            // The reason is used as given, without Loc.T, followed by the key ID if there is one.
            sections.Add(new DialogSection("BitLocker", new[]
            {
                reason + showKeyId
            }));
        }

        // The Secondary button exists only when pausing is possible. This matches Map, where
        // Secondary means Confirm only for a pausable restart. A non-pausable restart falls
        // to the generic arm, so Primary means Confirm.
        return new DialogModel(
            Loc.T("Restart now?"),
            Loc.T("Save your work first: open programs will close."),
            sections,
            r.CanPause ? Loc.T("Pause BitLocker and restart") : Loc.T("Restart now"),
            r.CanPause ? Loc.T("Restart without pausing") : null,
            Loc.T("Cancel"),
            false);
    }

    /// <summary>
    /// Builds the plan preview. A revert plan and an apply plan differ in tweak titles, per-tweak
    /// lines, heading, body, button text and footer. The two timer-resolution profiles get their
    /// own heading and button.
    /// </summary>
    private static DialogModel Preview(ChangePlan plan)
    {
        // A revert plan drops risk and label from the titles and leaves out consequences and side
        // effects. Only the summary and the technical details remain.
        var undo = plan.Kind == PlanKind.Revert;

        // One section per tweak, in plan order. The notes, technical details, skipped items and
        // profile sections are added around these.
        var sections = plan.Tweaks.Select(t =>
        {
            // For an apply plan the title reads "Name · Risk risk · Label", with each part
            // localised separately.
            var title = undo
                ? Loc.T(t.Name)
                : Loc.T($"{Loc.T(t.Name)} · {Loc.T(TweakText.Display(t.EffectiveRisk))} risk · {Loc.T(t.Label)}");

            // Plain-English summary + user-facing side effects first, so the
            // user sees what this changes before the per-setting internals
            // (kept under a collapsed "Technical details").
            var lines = new List<string>();
            // A tweak with no summary adds no line here, so its section may start directly with
            // consequences, or be empty for a revert.
            lines.AddRange(t.Summary is not null
                ? new[] { Loc.T(t.Summary) }
                : Array.Empty<string>());
            lines.AddRange(undo ? Array.Empty<string>() : t.Consequences.Select(c => Loc.T($"What can happen: {Loc.T(c)}")));
            // Side effects of Kind None are filtered out, so only real effects get a "Side
            // effect:" line.
            lines.AddRange(undo ? Array.Empty<string>() : t.SideEffects
                .Where(s => s.Kind != SideEffectKind.None)
                .Select(s => Loc.T($"Side effect: {Loc.T(s.Text)}")));

            return new DialogSection(title, lines);
        }).ToList();

        // Technical detail is collapsed by default: reachable, but not shoved
        // at someone who only wants to know what changes.
        sections.Add(new DialogSection(
            Loc.T("Technical details"),
            plan.Tweaks.SelectMany(t => (t.Technical is { } detail
                    ? new[] { Loc.T(detail) }
                    : Array.Empty<string>())
                .Concat(t.Changes.Select(Line))
                .Select(line => plan.Tweaks.Count == 1 ? line : Loc.T(t.Name) + " › " + line))
                .ToList(),
            Technical: true));

        // Inserting at index 0 puts the notes above every tweak section. Skipped items and profile
        // sections are appended at the end, below technical details.
        if (plan.Notes is { Count: > 0 } notes)
        {
            sections.Insert(0, new DialogSection(Loc.T("Before you continue"), notes));
        }

        // "Already configured" misses are collected silently by the engine, so
        // there is no honest sentence to put in front of the user about them.
        var skipped = plan.Skipped.Where(s => s.Reason != SkipReason.AlreadySet).ToList();
        // The Skipped section appears only when at least one skip has a reason other than
        // AlreadySet.
        if (skipped.Count > 0)
        {
            sections.Add(new DialogSection(Loc.T("Skipped"), skipped.Select(s => Loc.T(s.Name) + ": " + s.Text).ToList()));
        }

        // Formatted once with the current culture and used in the button text. It counts
        // individual changes, which can differ from the number of tweaks.
        var count = plan.ChangeCount.ToString(System.Globalization.CultureInfo.CurrentCulture);

        // Both timer-resolution profiles are checked before the generic heading is chosen and
        // return early, so they always get their own heading and button whatever the plan's Kind.
        // Their footer still follows NeedsRestart.
        if (plan.ProfileId == "lowest-input-delay")
        {
            // Lowest input delay also holds the timer while the app is open,
            // which saves nothing on the PC; say so.
            sections.Add(new DialogSection(
                Loc.T("Also, inside Combo's Tweaks (nothing saved on the PC)"),
                new[]
                {
                    Loc.T("Holds the timer at the value the test picked (see the results table) while Combo's Tweaks is open."),
                    Loc.T("Turn it all off (Advanced › Timer Resolution) or Undo everything puts every part back.")
                }));

            return new DialogModel(
                Loc.T("Turn on Timer Resolution mode?"),
                Loc.T("Here is everything it will do. Gains are small (often under 1 ms) and vary by game. Reflex On + Boost matters more."),
                sections,
                Loc.T("Turn it on"),
                null,
                Loc.T("Cancel"),
                false,
                Footer: Footer(plan.NeedsRestart));
        }

        // Same layout as the branch above, with wording for a value the user chose instead of one
        // the test picked.
        if (plan.ProfileId == "set-timer-resolution")
        {
            sections.Add(new DialogSection(
                Loc.T("Also, inside Combo's Tweaks (nothing saved on the PC)"),
                new[]
                {
                    Loc.T("Holds the timer at the value you picked while Combo's Tweaks is open."),
                    Loc.T("Release or Turn it all off (Advanced › Timer Resolution), or Undo everything, puts every part back.")
                }));

            return new DialogModel(
                Loc.T("Set the timer resolution?"),
                Loc.T("Here is everything it will do. Gains are small (often under 1 ms) and vary by game. Reflex On + Boost matters more."),
                sections,
                Loc.T("Apply"),
                null,
                Loc.T("Cancel"),
                false,
                Footer: Footer(plan.NeedsRestart));
        }

        // Precedence, highest first: a session-scoped revert asks to restore a backup, then any
        // other revert asks to undo everything, then any profile, then a plain tweak count. An
        // apply plan with three tweaks and no profile gets "Apply 3 tweaks?".
        var what = plan.Request is RevertRequest { Scope: RevertScope.Session }
            ? Loc.T("Restore this backup?")
            : undo
                ? Loc.T("Undo everything?")
                : plan.ProfileId is not null
                    ? Loc.T("Apply this profile?")
                    : Loc.T(plan.Tweaks.Count, $"Apply {plan.Tweaks.Count} tweak?", $"Apply {plan.Tweaks.Count} tweaks?");

        // Context first, detail second: what it does and with which consequence.
        // Detail per candidate is folded into one collapsed "Technical details"
        // section above, so this preview reads as a decision, not a diff.
        var all = undo
            ? Loc.T("Every change below goes back to the value it had before Combo's Tweaks changed it.")
            : Loc.T("Here is exactly what will change. Nothing is changed until you confirm.");

        // A revert gets no footer, because the footer's claims about undoing, restore points and
        // restarts are worded for applying.
        return new DialogModel(
            what,
            all,
            sections,
            undo
                ? Loc.T(plan.ChangeCount, $"Undo {count} change", $"Undo {count} changes")
                : Loc.T(plan.ChangeCount, $"Apply {count} change", $"Apply {count} changes"),
            null,
            Loc.T("Cancel"),
            false,
            Footer: undo ? null : Footer(plan.NeedsRestart));
    }

    /// <summary>
    /// Lists the tweak's consequences only, never its side effects. It is used by the High-risk and
    /// Extreme dialogs.
    /// </summary>
    private static DialogSection WhatCanHappen(PlannedTweak t)
        => new(Loc.T("What can happen"), Translated(t.Consequences));

    /// <summary>
    /// Returns the raw, untranslated texts. MoreSideEffects therefore compares them with the raw
    /// Consequences before anything is localised.
    /// </summary>
    private static IEnumerable<string> SideEffectTexts(PlannedTweak t)
        => t.SideEffects.Where(e => e.Kind != SideEffectKind.None).Select(s => s.Text);

    // Moderate dialog: when a tweak has no catalogue Consequences, fall back to
    // its declared side effects.
    private static DialogSection ShortWhatCanHappen(PlannedTweak t)
        => new(
            Loc.T("What can happen"),
            Translated(t.Consequences.Count > 0 ? t.Consequences : SideEffectTexts(t)));

    // Moderate dialog: the side effects not already listed above; empty when
    // they were used as the fallback there.
    private static DialogSection MoreSideEffects(PlannedTweak t)
        => new(
            Loc.T("Side effects"),
            t.Consequences.Count > 0
                ? Translated(SideEffectTexts(t).Except(t.Consequences))
                : Array.Empty<string>(),
            true);

    /// <summary>
    /// Short labels shown as chips on a tweak's dialog.
    /// </summary>
    public static IReadOnlyList<string> Chips(PlannedTweak t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // The restart chip, when present, always comes first, followed by the chips TweakText
        // derives from the warnings.
        return [
            ..(t.Restart == RestartKind.Restart ? new[] { Loc.T("Needs reboot") } : Array.Empty<string>()),
            .. TweakText.Chips(t.Warnings)];
    }

    /// <summary>
    /// With no summary this section is still added, just with no lines.
    /// </summary>
    private static DialogSection WhatItChanges(PlannedTweak t)
        => new(Loc.T("What it changes"), t.Summary is { } s ? new[] { Loc.T(s) } : Array.Empty<string>());

    /// <summary>
    /// The per-tweak version of the preview's technical block: the optional technical note first,
    /// then one line per planned change. There is no name prefix, because the dialog is about a
    /// single tweak.
    /// </summary>
    private static DialogSection Changes(PlannedTweak t)
        => new(
            Loc.T("Technical details"),
            (t.Technical is { } d ? new[] { Loc.T(d) } : Array.Empty<string>())
                .Concat(t.Changes.Select(Line))
                .ToList(),
            true);

    /// <summary>
    /// Not localised: the description and values appear as the plan holds them. For example, a
    /// change from 0 to 1 reads "Description: 0 → 1".
    /// </summary>
    private static string Line(PlannedChange c)
        => $"{c.Description}: {c.From} → {c.To}";
    /// <summary>
    /// Unlike SideEffectTexts, this keeps side effects of Kind None too. So High-risk and Extreme
    /// dialogs list every declared side effect under Downsides.
    /// </summary>
    private static DialogSection Downsides(PlannedTweak t)
        => new(Loc.T("Downsides"), t.SideEffects.Select(s => Loc.T(s.Text)).ToList());

    // Everything that can be undone says so here, because that is the single
    // thing most likely to settle a nervous user's decision.
    private static IReadOnlyList<string> Footer(bool restart)
        => [
            Loc.T("Everything in this plan can be undone."),
            Loc.T("We try to create a restore point first. If Windows can't make one, we ask you."),
            .. restart ? new[] { Loc.T("A restart is needed to finish.") } : Array.Empty<string>()];
}
