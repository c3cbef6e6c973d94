using GarteVia.Core.Engine;

namespace GarteVia.Core.Cli;

/// <summary>
/// The command line's answer to questions the engine asks.
///
/// The same ladder the app runs, so no tweak can be changed on one surface when it is
/// blocked on another. What differs is only how each question is asked, and what is
/// rare enough in a menu to be a flag here: local, since that only applies on this
/// machine; continue-without-restore-point, because going ahead without a checkpoint is
/// exactly what protection is there to stop; accept-high-risk tweak->reason.
///
/// Everything the surface is told is in words, the way the app shows it.
/// </summary>
public sealed class CliConfirmationService : IConfirmationService
{
    private readonly CliConsent _consent;
    private readonly ICliHost   _host;

    /// <summary>
    /// Set when the service declined: the code and the message the surface should give,
    /// so an engine refusal is not misreported as a user cancel.
    /// </summary>
    public (int Code, string Message)? Refusal { get; private set; }

    public CliConfirmationService(CliConsent consent, ICliHost host)
    {
        _consent = consent;
        _host = host;
    }

    /// <summary>
    /// The answer is produced synchronously. Only the keep-changes question waits on the user, and
    /// it blocks inside Answer through the host prompt.
    /// </summary>
    public ValueTask<ConfirmationAnswer> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken)
        => ValueTask.FromResult(Answer(request));

    private ConfirmationAnswer Answer(ConfirmationRequest request)
    {
        switch (request)
        {
            case PlanPreviewConfirmation _ or ModerateConfirmation _ or UndoTweaksConfirmation _:
                if (!_consent.Yes)
                    return Refuse(Codes.Blocked, "Add --yes to confirm these changes (the plan is printed above).");
                return new ConfirmationAnswer(ConfirmationChoice.Confirm);

            case HighRiskConfirmation h:
                if (!_consent.AcceptHighRisk.Contains(h.Tweak.Id.Value))
                    return Refuse(Codes.Blocked, "High-risk tweak: add --accept-high-risk " + h.Tweak.Id.Value + " after reading its downsides above.");
                return new ConfirmationAnswer(ConfirmationChoice.Confirm, true, TimeSpan.FromSeconds(5));

            case ExtremeConfirmation:
                return Refuse(Codes.Blocked, "Extreme tweaks can only be applied in the app, after typing I UNDERSTAND.");

            case RestorePointUnavailableConfirmation rpu:
                // Undo is never blocked for lack of a restore point. The warning goes to the error
                // stream, so standard output holds only the plan and the results.
                if (rpu.ForRevert)
                {
                    _host.Error.WriteLine("Warning: no restore point (" + rpu.Reason + "). Undoing anyway: undo is never blocked.");
                    return new ConfirmationAnswer(ConfirmationChoice.ContinueWithout);
                }
                // Enabling protection is checked before continuing without a checkpoint. With both
                // flags given, the run still gets a restore point whenever the engine can enable
                // protection.
                if (rpu.CanEnableProtection && _consent.EnableSystemProtection)
                    return new ConfirmationAnswer(ConfirmationChoice.EnableProtectionAndCreate);
                if (rpu.CanContinue && _consent.ContinueWithoutRestorePoint)
                    return new ConfirmationAnswer(ConfirmationChoice.ContinueWithout);
                // Exit code 4 sets restore-point refusals apart from code 3, which is used for
                // missing consent. The message offers only the flags that this request's
                // CanEnableProtection and CanContinue allow.
                return Refuse(Codes.NoRestorePoint,
                    rpu.CanEnableProtection
                        ? $"No restore point: {rpu.Reason} Add --enable-system-protection to turn System Protection on and create one{(rpu.CanContinue ? ", or --continue-without-restore-point" : string.Empty)}."
                        : rpu.CanContinue
                            ? "No restore point: " + rpu.Reason + " Add --continue-without-restore-point to go ahead without one."
                            : "No restore point: " + rpu.Reason + " High-risk tweaks always need one.");

            case RevertConflictConfirmation:
                return _consent.RestoreChanged
                    ? new ConfirmationAnswer(ConfirmationChoice.Confirm)
                    : ConfirmationAnswer.Cancel;   // the safe default: leave the newer value alone

            case NetworkInterruptionConfirmation n:
                // The remote-session check comes before --yes, so no flag can approve cutting off
                // a remote session.
                if (!n.CanApplyNow)
                    return Refuse(Codes.Blocked, "These tweaks restart the network adapter, which would cut off a remote session. Run them at the PC itself.");
                if (!_consent.Yes)
                    return Refuse(Codes.Blocked, "These tweaks restart the network adapter (a few seconds offline). Add --yes to confirm.");
                return new ConfirmationAnswer(ConfirmationChoice.Confirm);

            case KeepChangesConfirmation k:
                // The same short countdown as the app, answered by typing Y and Enter
                // within it.
                string answer = _host.Prompt(
                    $"Is your mouse and keyboard still working? Type Y and press Enter within {k.Countdown.TotalSeconds:0} seconds to keep the change: ",
                    k.Countdown);
                // A null answer, which the prompt may give when the countdown runs out, counts as
                // no. Only "y", in either case and with surrounding whitespace trimmed, keeps the
                // change.
                return string.Equals(answer?.Trim(), "y", StringComparison.OrdinalIgnoreCase)
                    ? new ConfirmationAnswer(ConfirmationChoice.Confirm)
                    : ConfirmationAnswer.Cancel;

            default:
                // Any request type not handled above is refused, so a new kind of question fails
                // closed until it gets a case here.
                return Refuse(Codes.Blocked, "This change needs a confirmation the command line can't give. Use the app.");
        }
    }

    private ConfirmationAnswer Refuse(int code, string message)
    {
        // Only the first refusal is kept. Later ones still cancel, but they do not overwrite the
        // message that explains why the run stopped.
        Refusal ??= (code, message);
        return ConfirmationAnswer.Cancel;
    }
}
