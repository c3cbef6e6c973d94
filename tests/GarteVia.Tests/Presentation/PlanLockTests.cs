using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

public class PlanLockTests
{
    [Fact]
    public void A_locked_feature_on_Free_opens_the_upgrade_screen_at_its_plan()
    {
        var store = new MemoryAppDataStore();
        var paths = new AppPaths(new FakeKnownFolders());
        var desktop = new FakeDesktop(GamingDesktop.Facts);
        var machine = new FakeMachine();
        var seams = new FakeEngineSeams();
        var licence = LicenceService.ForThisBuild(store, paths, TimeProvider.System);
        var engine = new TweakEngine(new EngineDependencies([], () => desktop.Current!, machine, machine,
            new JournalStore(store, paths, TimeProvider.System), seams, seams, seams, licence, seams, TimeProvider.System, "S-1-5-21-1"));
        var actions = new OneWayActions([], new NetworkRepairAction(desktop, desktop, () => desktop.Current!, TimeProvider.System),
            new WinsockResetAction(desktop));
        var shell = GuiComposition.Build(engine, new GuiServices(desktop, desktop, desktop, desktop, desktop, store, paths,
            TimeProvider.System, licence, desktop, desktop, new FakeUdpExchange(new FakeClock(), []), actions, desktop,
            new FakeKnownFolders()));
        var profilesLock = shell.Pages.OfType<ProfilesViewModel>().Single().Lock;

        Assert.True(profilesLock.IsLocked);
        profilesLock.ShowUpgradeCommand.Execute(null);

        Assert.True(shell.UpgradeScreen!.IsOpen);
        Assert.Equal(TweakTier.Plus, shell.UpgradeScreen.Wanted);
    }
}
