/*
 * Checks that cards and view models built over the card store show the status the engine reports:
 * a value Windows already holds, a value a driver put back, a driver profile changed by hand, and
 * the pre-play tip count. Each test sets values in the fake registry or driver settings, refreshes
 * the card store and then reads the resulting properties.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Pages;

namespace GarteVia.Tests.Presentation;

/// <summary>Cards and pages read the status the engine gives for what they show.</summary>
public class StatusReadingTests
{
    /// <summary>
    /// Carries the RedoAfterDriverUpdate warning, which the driver-notice test relies on.
    /// </summary>
    private static readonly RegistryTweak GpuTweak = new()
    {
        Id = TweakId.Parse("gen.test-gpu"),
        Category = TweakCategory.General,
        Tab = TweakTab.HardwareGpu,
        Name = "Gpu",
        ShortDescription = "Gpu",
        Details = new TweakDetails("", "", "", []),
        Impact = Impact.Small,
        Risk = Risk.Safe,
        Warnings = TweakWarnings.RedoAfterDriverUpdate,
        Values = [RegistryTweak.DWord(GuiRig.Key.ToString(), "Gpu", 0)],
    };

    [Fact]
    public async Task A_setting_Windows_already_has_shows_as_already_set_with_nothing_to_undo()
    {
        var rig = new GuiRig(GuiRig.Tweak("Value", Risk.Safe));
        // The registry already holds the 0 this tweak writes, so there is nothing to apply: the
        // card shows as on, can't be toggled, and is counted once as already set.
        rig.Machine.SetValue(GuiRig.Key, "Value", new RegistryValue.DWord(0));
        await rig.Cards.RefreshAsync();
        var card = rig.Cards.Cards.Single();

        Assert.True(card.IsOn);
        Assert.False(card.CanToggle);
        Assert.Equal("Already set on this PC", card.StatusChip?.Tooltip);
        Assert.Equal("Nothing to undo.", card.StatusDetail);
        Assert.Equal(1, rig.Cards.AlreadySetCount);
    }

    [Fact]
    public async Task The_driver_notice_offers_a_redo_only_once_the_driver_has_put_its_value_back()
    {
        var rig = new GuiRig(GpuTweak);
        // Starting at 1 gives the toggle something to apply; once it has written 0, the notice
        // stays hidden.
        rig.Machine.SetValue(GuiRig.Key, "Gpu", new RegistryValue.DWord(1));
        var notice = new DriverChangeViewModel(rig.Engine, rig.Cards, rig.Desktop);
        await rig.Cards.RefreshAsync();
        await rig.Cards.ToggleAsync(rig.Cards.Cards.Single());
        await rig.Cards.RefreshAsync();
        Assert.False(notice.IsVisible);

        // Putting 1 back leaves the applied tweak no longer in effect, and the next refresh shows
        // the notice.
        rig.Machine.SetValue(GuiRig.Key, "Gpu", new RegistryValue.DWord(1));
        await rig.Cards.RefreshAsync();
        Assert.True(notice.IsVisible);
    }

    [Fact]
    public async Task Reset_to_NVIDIAs_defaults_is_offered_only_when_Fortnites_profile_was_changed_by_hand()
    {
        var rig = new GuiRig(FixTweaks.FortniteNvidiaDefaults);
        var backToNormal = new PotatoBackToNormalViewModel(rig.Cards);
        await rig.Cards.RefreshAsync();
        Assert.False(backToNormal.CanReset);

        // Writing each potato setting into the driver store for the target program is what counts
        // as a hand change here.
        foreach (var setting in FortnitePotatoGraphicsTweak.PotatoSettings)
            rig.Machine.Drs[(FortnitePotatoGraphicsTweak.Target.Program, setting.Id)] = setting.Value;
        await rig.Cards.RefreshAsync();
        Assert.True(backToNormal.CanReset);
    }

    [Fact]
    public async Task The_pre_play_headline_counts_the_checks_tips()
    {
        var prePlay = new GuiRig().Shell().Pages.OfType<GameBoostViewModel>().Single().PrePlay!;

        await prePlay.CheckCommand.ExecuteAsync(null);

        // With an empty catalogue and the fake desktop's facts, the check finds one tip, which
        // gives the singular headline.
        Assert.Equal("1 thing worth a look before you play.", prePlay.Summary);
    }
}
