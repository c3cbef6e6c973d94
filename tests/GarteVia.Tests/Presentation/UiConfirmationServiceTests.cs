/*
 * Checks that the UI confirmation service turns each engine confirmation into a dialog that asks
 * more as the risk rises, and maps the dialog's outcome back into the engine's answer. FakeDialogs
 * returns the same outcome for every dialog and keeps each request in order, so the three tuples
 * line up with moderate, high and extreme.
 */
using GarteVia.Core.Engine;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Services;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

public class UiConfirmationServiceTests
{
    private static readonly PlannedTweak Tweak =
        new(TweakId.Parse("gen.test-risky"), "Risky", Risk.High, Impact.Small, RestartKind.None, "", [], []);

    [Fact]
    public async Task Each_step_up_in_risk_asks_more_and_the_answer_carries_what_the_engine_checks()
    {
        // The outcome presses the primary button, acknowledges, reports the high-risk wait and
        // types the extreme phrase, so it satisfies every level.
        var typed = new DialogOutcome(DialogButton.Primary, true, UiConfirmationService.HighRiskWait, ExtremeConfirmation.Phrase);
        var dialogs = new FakeDialogs(typed);
        var confirmations = new UiConfirmationService(dialogs);

        await confirmations.ConfirmAsync(new ModerateConfirmation(Tweak), default);
        await confirmations.ConfirmAsync(new HighRiskConfirmation(Tweak), default);
        var answer = await confirmations.ConfirmAsync(new ExtremeConfirmation(Tweak), default);

        // Moderate: read and apply. High: tick the downsides and wait. Extreme: type the phrase too.
        Assert.Equal(new[] { (false, false, false), (true, true, false), (true, false, true) },
            dialogs.Shown.Select(d => (d.MinimumWait > TimeSpan.Zero, d.AcknowledgeText is not null, d.TypePhrase is not null)));
        // The extreme answer carries the acknowledgement, the wait and the phrase, so the engine
        // can check them itself.
        Assert.Equal(new ConfirmationAnswer(ConfirmationChoice.Confirm, true, UiConfirmationService.HighRiskWait, ExtremeConfirmation.Phrase), answer);
        // Closing the dialog maps to Cancel even at the extreme level.
        Assert.Equal(ConfirmationAnswer.Cancel, UiConfirmationService.Map(new ExtremeConfirmation(Tweak), new DialogOutcome(DialogButton.Close)));
    }
}
