using GarteVia.Core.Abstractions;
using GarteVia.Core.Cli;
using GarteVia.Core.Engine;
using GarteVia.Core.Journal;
using GarteVia.Core.Licensing;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Licensing;

public class PlanGateTests
{
    [Fact]
    public void On_Free_the_command_line_refuses_a_Plus_tweak_with_code_7()
    {
        var key = RegistryPath.Parse(@"HKLM\SOFTWARE\GarteViaTest");
        // Moderate and in no plan list, so it needs Plus.
        var tweak = new RegistryTweak
        {
            Id = TweakId.Parse("gen.test-plus"), Category = TweakCategory.General, Name = "Plus test",
            ShortDescription = "", Details = new TweakDetails("", "", "", []), Impact = Impact.Small, Risk = Risk.Moderate,
            Values = [RegistryTweak.DWord(key.ToString(), "Value", 0)],
        };
        var (machine, seams, store, paths) = (new FakeMachine(), new FakeEngineSeams(), new MemoryAppDataStore(), new AppPaths(new FakeKnownFolders()));
        machine.SetValue(key, "Value", new RegistryValue.DWord(1));
        var system = SystemInfoBuilder.Build(new SystemFacts
        {
            Os = new() { Build = 26100, DisplayVersion = "24H2", EditionId = "Professional" },
            Cpu = new() { Manufacturer = "AuthenticAMD", Name = "CPU", Cores = 8, LogicalProcessors = 16 },
            Session = new() { IsElevated = true, ProcessUserSid = "S-1-5-21-1-1001", ProcessUserName = "me" },
        });
        var engine = new TweakEngine(new EngineDependencies([tweak], () => system, machine, machine,
            new JournalStore(store, paths, TimeProvider.System), seams, seams, seams,
            LicenceService.ForThisBuild(store, paths, TimeProvider.System), seams, TimeProvider.System, "S-1-5-21-1"));
        var host = new FakeCliHost();

        var code = new CliApplication(tweaks: [], engines: new FakeEngines(_ => engine, system)).Run(CliParser.Parse(["--apply", "gen.test-plus"]), host);

        Assert.Equal(Codes.BlockedByPlan, code);
        Assert.StartsWith("These need Plus or Premium", host.Error.ToString());
        Assert.Equal(new RegistryValue.DWord(1), machine[key, "Value"]);
    }
}
