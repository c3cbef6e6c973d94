using System.Globalization;
using System.Net;
using GarteVia.Core.Changes;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

public sealed partial class TweakEngine
{
    /// <summary>
    /// Asks for the confirmations a plan needs. The preview is asked for
    /// several tweaks or a profile, unless the caller already showed it and
    /// every tweak is Safe. A single Moderate tweak gets its own prompt. Each
    /// High-risk tweak must be acknowledged and each Extreme one needs its
    /// phrase typed. An answer given too quickly is declined.
    /// </summary>
    private async Task<bool> ConfirmPlanAsync(ChangePlan plan, bool previewShown, CancellationToken ct)
    {
        // Only a plan whose tweaks are all Safe skips the preview. The risk loops below then find
        // nothing to ask.
        if (previewShown && plan.Tweaks.All(t => t.EffectiveRisk == Risk.Safe))
        {
            _log.Info($"Preview not asked again: the caller showed these {plan.Tweaks.Count} Safe tweaks.");
        }
        else if (plan.Tweaks.Count > 1 || plan.ProfileId != null)
        {
            if (!await AskAsync(new PlanPreviewConfirmation(plan), ct).ConfigureAwait(false))
                return false;
        }
        else if (plan.Tweaks[0].EffectiveRisk == Risk.Moderate
                 && !await AskAsync(new ModerateConfirmation(plan.Tweaks[0]), ct).ConfigureAwait(false))
        {
            return false;
        }

        // These prompts run even after the preview was accepted. The first declined tweak stops
        // the plan, and later tweaks are not asked.
        foreach (var tweak in plan.Tweaks.Where(t => t.EffectiveRisk == Risk.High))
        {
            var answer = await _d.Confirmations.ConfirmAsync(new HighRiskConfirmation(tweak), ct).ConfigureAwait(false);
            var accepted = answer.Choice == ConfirmationChoice.Confirm
                && answer.Acknowledged
                && answer.ShownFor >= _options.HighRiskMinimumShown;
            _log.Info(string.Create(CultureInfo.InvariantCulture,
                $"High-risk confirmation for {tweak.Id}: {answer.Choice}, acknowledged={answer.Acknowledged}, shown={answer.ShownFor.TotalSeconds:0.0}s, accepted={accepted}."));
            if (!accepted)
                return false;
        }

        // Extreme tweaks are refused outright, with no prompt, while Show extreme tweaks is off,
        // so the whole plan is declined.
        foreach (var tweak in plan.Tweaks.Where(t => t.EffectiveRisk == Risk.Extreme))
        {
            if (!ExtremeTweaksEnabled)
            {
                _log.Info($"Extreme confirmation for {tweak.Id} not asked: Show extreme tweaks is off.");
                return false;
            }

            var answer = await _d.Confirmations.ConfirmAsync(new ExtremeConfirmation(tweak), ct).ConfigureAwait(false);
            var accepted = answer.Choice == ConfirmationChoice.Confirm
                && ExtremeConfirmation.IsPhrase(answer.Typed)
                && answer.ShownFor >= _options.HighRiskMinimumShown;
            _log.Info(string.Create(CultureInfo.InvariantCulture,
                $"Extreme confirmation for {tweak.Id}: {answer.Choice}, phrase typed={ExtremeConfirmation.IsPhrase(answer.Typed)}, shown={answer.ShownFor.TotalSeconds:0.0}s, accepted={accepted}."));
            if (!accepted)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Checks that at least one server of every DNS change answers. Returns the
    /// message to show when none does, or null when switching is safe or no
    /// check is available.
    /// </summary>
    private async Task<string?> CheckDnsServersAsync(List<Captured> captured, CancellationToken ct)
    {
        var dnsChecks = _d.DnsChecks;
        // With no checker available, the switch is allowed.
        if (dnsChecks == null)
            return null;

        // Changes with null Servers are not checked. An empty list has no server to answer, so it
        // blocks the switch.
        foreach (var change in captured.Select(c => c.Spec).OfType<DnsServersChange>().Where(c => c.Servers != null))
        {
            var anyAnswers = false;
            foreach (var server in change.Servers)
            {
                // An entry that is not an IP address counts as not answering. One answering server
                // is enough, so the remaining servers are not probed.
                if (IPAddress.TryParse(server, out var address)
                    && await dnsChecks.ServerAnswersAsync(address, ct).ConfigureAwait(false))
                {
                    anyAnswers = true;
                    break;
                }
            }

            // The first change with no answering server stops the check, and later changes are not
            // examined.
            if (!anyAnswers)
                return Loc.T($"Your network doesn't let these DNS servers answer ({string.Join(", ", change.Servers)}). Switching would break web browsing, so nothing was changed.");
        }

        return null;
    }
}
