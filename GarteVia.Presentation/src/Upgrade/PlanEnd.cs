using GarteVia.Core;
using GarteVia.Core.Engine;
using GarteVia.Core.Licensing;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;

namespace GarteVia.Presentation.Upgrade;

/// <summary>What happens when a plan key runs out: the tweaks above the plan are offered to buy again, or undone.</summary>
public sealed class PlanEnd(
    ILicenceService licence, TweakEngine engine, TweakCardStore cards, IDialogPresenter dialogs, TimeProvider time)
{
    /// <summary>How many days after a key ends its tweaks are kept before the dialog only offers to undo them.</summary>
    public const int GraceDays = 3;

    /// <summary>How often the clock is checked: a key that ends while this is open is caught within a minute.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    /// <summary>Raised once a tick, whether or not a key ended.</summary>
    public event EventHandler? Ticked;

    /// <summary>Opens the plans screen; set by the host that draws the cards.</summary>
    public Action<TweakTier>? OpenUpgrade { get; set; }

    /// <summary>The tweaks the machine has above the plan it has, changing a thing right now.</summary>
    public IReadOnlyList<ITweak> TweaksAbovePlan()
    {
        // Only tweaks that still leave targets outstanding count; a paid tweak already undone or
        // never applied is not offered again.
        List<ITweak> loose = [.. engine.Tweaks.Where(t => t.Tier > licence.Tier && engine.OutstandingTargets(t.Id).Count > 0)];
        return [.. loose];
    }

    /// <summary>Checks once for a key that has ended with tweaks above the free plan, and handles it. Returns whether the
    /// dialog was shown.</summary>
    public async Task<bool> CheckAsync()
    {
        // The guard stops a second dialog while one is still awaited, and every date the dialog
        // quotes must be present or nothing is shown.
        if (_asking || licence.State is not { Status: LicenceStatus.Expired, EndedTier: { } ended, Expires: { } expires, EndsAt: { } ends })
            return false;
        IReadOnlyList<ITweak> tweaks = TweaksAbovePlan();
        if (tweaks.Count == 0)
            return false;
        _asking = true;
        try
        {
            string plan = Loc.T(TweakTiers.Display(ended));
            string when = expires.ToString("D", System.Globalization.CultureInfo.CurrentCulture);
            // The deadline is the end time plus three days, taken as a UTC date: an end at
            // 2024-05-10 23:00 UTC gives 13 May.
            string until = DateOnly.FromDateTime(ends.AddDays(GraceDays).UtcDateTime).ToString("D", System.Globalization.CultureInfo.CurrentCulture);
            // Once the grace period has passed, the secondary button is dropped and the close
            // button itself undoes, so any answer but buying reverts.
            bool graceOver = time.GetUtcNow() >= ends.AddDays(GraceDays);
            DialogOutcome outcome = await dialogs.ShowAsync(new DialogModel(
                Loc.T($"Your {plan} has ended"),
                Loc.T(tweaks.Count, $"Your {plan} key worked until the end of {when}. Buy {plan} to keep your {tweaks.Count} {plan} tweak, or it's undone: it goes back to exactly what it was. Your free tweaks stay.",
                    $"Your {plan} key worked until the end of {when}. Buy {plan} to keep your {tweaks.Count} {plan} tweaks, or they're undone: each one goes back to exactly what it was. Your free tweaks stay."),
                [new DialogSection(Loc.T($"Your {plan} tweaks"), [.. tweaks.Select(t => Loc.T(t.Name))])],
                Loc.T($"Buy {plan}"),
                graceOver ? null : Loc.T("Undo them now"),
                graceOver ? Loc.T("Undo them now") : Loc.T("Not now"),
                Footer: graceOver ? null : [Loc.T($"If you don't buy {plan} by {until}, they're undone the next time you open {ProductInfo.Name}.")]), CancellationToken.None);
            // Closing the dialog or pressing Not now before the deadline changes nothing; the next
            // check asks again.
            if (outcome.Button == DialogButton.Primary)
                OpenUpgrade?.Invoke(ended);
            else if (outcome.Button == DialogButton.Secondary || graceOver)
                await cards.RunPlanAsync(Loc.T($"Undoing your {plan} tweaks"), ct => engine.PlanRevertAsync(RevertRequest.ForTweaks(tweaks.Select(t => t.Id), Loc.T($"your {plan} key that ended")), ct));
            // True means the dialog was shown, whatever the user chose.
            return true;
        }
        finally
        {
            // Reset in finally so a failing dialog or revert does not block every later check.
            _asking = false;
        }
    }

    /// <summary>Runs for as long as the app stays open, checking the clock once a minute. A key that ends while the app is
    /// open is caught inside the minute; one that ended while it was closed is caught the moment it is opened again.</summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // The first check runs at once, so a key that ended while the app was closed is handled on
        // launch.
        await CheckAsync();
        while (!cancellationToken.IsCancellationRequested)
        {
            // Waiting through the injected time provider lets tests move the clock instead of
            // sleeping.
            try { await Task.Delay(Tick, time, cancellationToken); }
            catch (OperationCanceledException) { return; }
            LicenceState before = licence.State;
            licence.Refresh();
            Ticked?.Invoke(this, EventArgs.Empty);
            // The dialog is retried only when the refreshed state differs, so a declined prompt is
            // not repeated every minute.
            if (licence.State != before)
                await CheckAsync();
        }
    }

    private bool _asking;
}
