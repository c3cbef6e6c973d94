/*
 * Checks one card's toggle over the rig's card store. Starting from 1, the first toggle applies
 * the tweak and writes 0, the second undoes it back to 1, and IsOn follows each step.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Tweaks;

namespace GarteVia.Tests.Presentation;

public class TweakCardStoreTests
{
    [Fact]
    public async Task A_cards_toggle_applies_the_tweak_and_a_second_toggle_undoes_it()
    {
        // The card store as GuiComposition builds it.
        var rig = new GuiRig(GuiRig.Tweak("Value", Risk.Safe));
        // Starting at 1 instead of the tweak's 0 keeps the card off, so the first toggle has to
        // apply.
        rig.Machine.SetValue(GuiRig.Key, "Value", new RegistryValue.DWord(1));
        var cards = rig.Cards;
        await cards.RefreshAsync();
        var card = cards.Cards.Single();
        Assert.False(card.IsOn);

        await card.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(new RegistryValue.DWord(0), rig.Machine[GuiRig.Key, "Value"]);
        Assert.True(card.IsOn);

        await card.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(new RegistryValue.DWord(1), rig.Machine[GuiRig.Key, "Value"]);
        Assert.False(card.IsOn);
    }
}
