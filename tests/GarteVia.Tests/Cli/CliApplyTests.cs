using GarteVia.Core.Abstractions;
using GarteVia.Core.Cli;
using GarteVia.Core.Tweaks;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Cli;

/// <summary>The command line's doors that change the PC, through CliApplication and an engine over the whole
/// catalogue, built as the app's CliEngines builds it but on fakes of the machine.</summary>
public class CliApplyTests
{
    private static readonly RegistryPath Key = RegistryPath.Parse(@"HKCU\System\GameConfigStore");

    private readonly FakeMachine _machine;
    private readonly CliApplication _app;

    public CliApplyTests()
    {
        var rig = new GuiRig([.. TweakCatalog.All]);
        _machine = rig.Machine;
        _machine.SetValue(Key, "GameDVR_Enabled", new RegistryValue.DWord(1));
        _app = new CliApplication(engines: rig.Cli());
    }

    private (int Code, string Out, string Error) Run(params string[] args)
    {
        var host = new FakeCliHost();
        return (_app.Run(CliParser.Parse(args), host), host.Out.ToString(), host.Error.ToString());
    }

    [Fact]
    public void Apply_with_yes_changes_a_Free_tweak_and_revert_all_puts_it_back()
    {
        Assert.Equal(Codes.Ok, Run("--apply", "fps.game-dvr-off", "--yes").Code);
        Assert.Equal(new RegistryValue.DWord(0), _machine[Key, "GameDVR_Enabled"]);

        Assert.Equal(Codes.Ok, Run("--revert-all", "--yes").Code);
        Assert.Equal(new RegistryValue.DWord(1), _machine[Key, "GameDVR_Enabled"]);
    }

    [Fact]
    public void Dry_run_prints_the_plan_and_changes_nothing()
    {
        var (code, plan, _) = Run("--apply", "fps.game-dvr-off", "--dry-run");

        Assert.Equal(Codes.Ok, code);
        Assert.Contains("Game DVR off", plan);
        Assert.Equal(new RegistryValue.DWord(1), _machine[Key, "GameDVR_Enabled"]);
    }

    [Fact]
    public void An_unknown_id_gets_the_nearest_one_suggested()
    {
        var (code, _, error) = Run("--apply", "fps.game-dvr-of");

        Assert.Equal(Codes.BadArguments, code);
        Assert.Contains("Did you mean 'fps.game-dvr-off'?", error);
    }
}
