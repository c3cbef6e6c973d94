using GarteVia.Core.Abstractions;
using GarteVia.Core.Cleaning;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.SystemModel;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Cleaning;

public class CleanerTargetsTests
{
    [Fact]
    public async Task Windows_temp_removes_old_files_only_and_counts_what_it_kept()
    {
        var now = TimeProvider.System.GetUtcNow();
        var old = now.AddDays(-3);
        var files = new FakeFiles();
        files.Add(@"C:\Windows\Temp\old.log", 100, old);
        files.Add(@"C:\Windows\Temp\setup\part.cab", 200, old);
        files.Add(@"C:\Windows\Temp\new.log", 50, now.AddHours(-1));
        files.Add(@"C:\Windows\Temp\locked.tmp", 10, old);
        files.Add(@"C:\Windows\Temp\link", 0, old, FsEntryKind.Directory, link: true);
        files.Add(@"C:\Windows\Temp\link\elsewhere.dat", 5, old);
        files.InUse.Add(WinPath.Parse(@"C:\Windows\Temp\locked.tmp"));
        var target = CleanerTargets.Create(files, files, new FakeKnownFolders(), new RegistryServicingState(new FakeMachine()), TimeProvider.System)
            .Single(t => t.Id == "clean.windows-temp");

        var plan = await target.PlanAsync(default);
        var outcome = await target.ExecuteAsync(default);

        Assert.Equal((310L, 3), (plan.Bytes, plan.Count));
        Assert.Equal([@"C:\Windows\Temp"], plan.Locations);
        Assert.Equal("Removed 2 files, 300 bytes. 1 in use were left alone. 1 changed in the last 24 hours were kept.", outcome.Summary);
        Assert.Equal(
            [@"C:\Windows\Temp\link", @"C:\Windows\Temp\link\elsewhere.dat", @"C:\Windows\Temp\locked.tmp", @"C:\Windows\Temp\new.log"],
            files.Paths.Select(p => p.Value).Where(p => p.StartsWith(@"C:\Windows\Temp\")).Order());
    }

    [Fact]
    public async Task A_per_user_target_is_blocked_when_run_from_another_account()
    {
        var system = SystemInfoBuilder.Build(GamingDesktop.Facts with { Session = GamingDesktop.Facts.Session with { InteractiveUserSid = "S-1-5-21-2" } });
        var (machine, seams, store, paths) = (new FakeMachine(), new FakeEngineSeams(), new MemoryAppDataStore(), new AppPaths(new FakeKnownFolders()));
        var engine = new TweakEngine(new EngineDependencies([], () => system, machine, machine, new JournalStore(store, paths, TimeProvider.System),
            seams, seams, seams, LicenceService.ForThisBuild(store, paths, TimeProvider.System), seams, TimeProvider.System, "S-1-5-21-1"));
        var files = new FakeFiles();

        var plans = await engine.PlanActionsAsync(CleanerTargets.Create(files, files, new FakeKnownFolders(), new RegistryServicingState(machine), TimeProvider.System), default);

        Assert.Equal(TweakEngine.PerUserMismatchTextPublic, plans.Single(p => p.Id == "clean.user-temp").Blocker);
        Assert.NotEqual(TweakEngine.PerUserMismatchTextPublic, plans.Single(p => p.Id == "clean.windows-temp").Blocker);
    }
}
