using GarteVia.Core.Abstractions;
using GarteVia.Core.Cli;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.Profiles;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Cli;

public class CliApplicationTests
{
    private static readonly SystemFacts Facts = new()
    {
        Os = new() { Build = 26100, DisplayVersion = "24H2", EditionId = "Professional" },
        Cpu = new() { Manufacturer = "AuthenticAMD", Name = "Ryzen 7 7800X3D", Cores = 8, LogicalProcessors = 16 },
        Session = new() { IsElevated = true, ProcessUserSid = "S-1-5-21-1-1001", ProcessUserName = "me" },
    };

    private static (int Code, string Out) Run(CliApplication app, params string[] args)
    {
        var host = new FakeCliHost();
        return (app.Run(CliParser.Parse(args), host), host.Out.ToString());
    }

    [Fact]
    public void Version_and_the_profile_list_need_no_machine()
    {
        var app = new CliApplication(tweaks: []);

        var (code, version) = Run(app, "--version");
        var (_, profiles) = Run(app, "--list-profiles");

        Assert.Equal(0, code);
        Assert.StartsWith("GarteVia 1.9.0", version);
        Assert.Equal(BuiltInProfiles.All.Select(p => p.Id), profiles.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0]));
    }

    [Fact]
    public void Scan_describes_the_PC_it_reads()
    {
        var (code, scan) = Run(new CliApplication(new FakeSystemFacts(Facts), tweaks: []), "--scan");

        Assert.Equal(0, code);
        Assert.Contains("CPU:             Ryzen 7 7800X3D (8 cores / 16 threads)", scan);
        Assert.EndsWith(ScanReport.NoChangesLine + Environment.NewLine, scan);
    }

    [Fact]
    public async Task Report_lists_the_changes_the_journal_holds()
    {
        var key = RegistryPath.Parse(@"HKLM\SOFTWARE\GarteViaTest");
        var tweak = new RegistryTweak
        {
            Id = TweakId.Parse("gen.test-report"), Category = TweakCategory.General, Name = "Report test",
            ShortDescription = "", Details = new TweakDetails("", "", "", []), Impact = Impact.Small, Risk = Risk.Safe,
            Values = [RegistryTweak.DWord(key.ToString(), "Value", 0)],
        };
        var (machine, seams, store, paths) = (new FakeMachine(), new FakeEngineSeams(), new MemoryAppDataStore(), new AppPaths(new FakeKnownFolders()));
        machine.SetValue(key, "Value", new RegistryValue.DWord(1));
        var system = SystemInfoBuilder.Build(Facts);
        TweakEngine Engine() => new(new EngineDependencies([tweak], () => system, machine, machine,
            new JournalStore(store, paths, TimeProvider.System), seams, seams, seams,
            LicenceService.ForThisBuild(store, paths, TimeProvider.System), seams, TimeProvider.System, "S-1-5-21-1"));
        var engine = Engine();
        await engine.ExecuteAsync(await engine.PlanApplyAsync(new ApplyRequest([tweak.Id]), default), ExecuteOptions.Default, null, default);

        var (code, report) = Run(new CliApplication(tweaks: [], engines: new FakeEngines(_ => Engine(), system)), "--report");

        Assert.Equal(0, code);
        Assert.Contains("Report test", report);
        Assert.Contains("now: as set", report);
    }
}
