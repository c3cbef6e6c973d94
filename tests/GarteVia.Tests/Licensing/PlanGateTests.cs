/*
 * Checks that the command line blocks a tweak above the current plan. It returns the
 * blocked-by-plan code, prints the plan message to the error output and leaves the registry value
 * as it was.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Cli;
using GarteVia.Core.Tweaks;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Licensing;

public class PlanGateTests
{
    [Fact]
    public void On_Free_the_command_line_refuses_a_Plus_tweak_with_code_7()
    {
        // Moderate and in no plan list, so it needs Plus.
        var rig = new GuiRig(GuiRig.Tweak("Value", Risk.Moderate));
        rig.Machine.SetValue(GuiRig.Key, "Value", new RegistryValue.DWord(1));
        var host = new FakeCliHost();

        var code = new CliApplication(tweaks: [], engines: rig.Cli()).Run(CliParser.Parse(["--apply", "gen.test-value"]), host);

        Assert.Equal(Codes.BlockedByPlan, code);
        Assert.StartsWith("These need Plus or Premium", host.Error.ToString());
        // The value is still the 1 set before the run, so nothing was written.
        Assert.Equal(new RegistryValue.DWord(1), rig.Machine[GuiRig.Key, "Value"]);
    }
}
