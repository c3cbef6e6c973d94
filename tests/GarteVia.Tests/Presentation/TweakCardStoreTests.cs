using GarteVia.Core.Abstractions;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Cards;
using GarteVia.Presentation.Services;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

public class TweakCardStoreTests
{
    private static readonly RegistryPath Key = RegistryPath.Parse(@"HKLM\SOFTWARE\GarteViaTest");

    [Fact]
    public async Task A_cards_toggle_applies_the_tweak_and_a_second_toggle_undoes_it()
    {
        var tweak = new RegistryTweak
        {
            Id = TweakId.Parse("gen.test-card"), Category = TweakCategory.General, Tab = TweakTab.GeneralCore,
            Name = "Test card", ShortDescription = "Test card", Details = new TweakDetails("", "", "", []),
            Impact = Impact.Small, Risk = Risk.Safe, Values = [RegistryTweak.DWord(Key.ToString(), "Value", 0)],
        };
        var store = new MemoryAppDataStore();
        var paths = new AppPaths(new FakeKnownFolders());
        var desktop = new FakeDesktop(GamingDesktop.Facts);
        var machine = new FakeMachine();
        machine.SetValue(Key, "Value", new RegistryValue.DWord(1));
        var seams = new FakeEngineSeams();
        var licence = LicenceService.ForThisBuild(store, paths, TimeProvider.System);
        var engine = new TweakEngine(new EngineDependencies([tweak], () => desktop.Current!, machine, machine,
            new JournalStore(store, paths, TimeProvider.System), seams, seams, seams, licence, seams, TimeProvider.System, "S-1-5-21-1"));
        // As GuiComposition builds it.
        var cards = new TweakCardStore(engine, desktop, new OperationRunner(), licence, new ResultPresenter(desktop));
        await cards.RefreshAsync();
        var card = cards.Cards.Single();
        Assert.False(card.IsOn);

        await card.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(new RegistryValue.DWord(0), machine[Key, "Value"]);
        Assert.True(card.IsOn);

        await card.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(new RegistryValue.DWord(1), machine[Key, "Value"]);
        Assert.False(card.IsOn);
    }
}
