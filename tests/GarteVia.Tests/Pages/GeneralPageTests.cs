using GarteVia.Core.Abstractions;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>The General page's cards: a tweak applied with the value picked for it, and the power plan presets.</summary>
public class GeneralPageTests
{
    [Fact]
    public async Task A_value_typed_into_a_cards_choice_is_the_one_written()
    {
        var priority = new Win32PriorityTweak
        {
            Id = TweakId.Parse("gen.test-priority"), Category = TweakCategory.General, Tab = TweakTab.GeneralCore, Name = "Priority",
            ShortDescription = "Priority", Details = new TweakDetails("", "", "", []), Impact = Impact.Small, Risk = Risk.Safe,
        };
        var rig = new GuiRig(priority);
        var shell = rig.Shell();
        await shell.StartAsync();

        await shell.NavigateCommand.ExecuteAsync("tweak:gen.test-priority");
        var card = shell.Details!;
        card.ConfigureCommand.Execute(null);
        Assert.Same(card, shell.Configuring);
        Assert.False(card.CanToggle); // nothing picked yet
        card.CustomValue = "0x2A";
        await card.ToggleCommand.ExecuteAsync(null);
        shell.Shutdown();

        Assert.Equal(new RegistryValue.DWord(42), rig.Machine[Win32PriorityTweak.Key, Win32PriorityTweak.ValueName]);
        Assert.True(card.HasUndo);
    }

    [Fact]
    public async Task On_Free_the_desktop_plan_preset_is_locked_at_Plus_and_the_laptop_plan_is_not_offered_on_a_desktop()
    {
        var shell = new GuiRig([.. PowerPlanTweaks.All]).Shell();
        await shell.StartAsync();
        var presets = shell.Tool<PresetGroupViewModel>("general").Presets;
        var (desktop, laptop) = (presets[0], presets[1]);

        Assert.Equal("For laptops only.", laptop.Note);
        Assert.True(desktop.ShowLockedLook);
        Assert.False(desktop.RunCommand.CanExecute(null));
        desktop.ShowUpgradeCommand.Execute(null);
        shell.Shutdown();

        Assert.Equal(TweakTier.Plus, shell.UpgradeScreen!.Wanted);
    }
}
