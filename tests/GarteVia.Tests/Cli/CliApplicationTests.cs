using GarteVia.Core.Abstractions;
using GarteVia.Core.Cli;
using GarteVia.Core.Engine;
using GarteVia.Core.Profiles;
using GarteVia.Core.Tweaks;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Cli;

public class CliApplicationTests
{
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
        var (code, scan) = Run(new CliApplication(new FakeSystemFacts(GamingDesktop.Facts), tweaks: []), "--scan");

        Assert.Equal(0, code);
        Assert.Contains("CPU:             AMD Ryzen 7 7800X3D (8 cores / 16 threads)", scan);
        Assert.EndsWith(ScanReport.NoChangesLine + Environment.NewLine, scan);
    }

    [Fact]
    public async Task Report_lists_the_changes_the_journal_holds()
    {
        var tweak = GuiRig.Tweak("ReportTest", Risk.Safe);
        var rig = new GuiRig(tweak);
        rig.Machine.SetValue(GuiRig.Key, "ReportTest", new RegistryValue.DWord(1));
        await rig.Engine.ExecuteAsync(await rig.Engine.PlanApplyAsync(new ApplyRequest([tweak.Id]), default), ExecuteOptions.Default, null, default);

        var (code, report) = Run(new CliApplication(tweaks: [], engines: rig.Cli()), "--report");

        Assert.Equal(0, code);
        Assert.Contains("ReportTest", report);
        Assert.Contains("now: as set", report);
    }
}
