using GarteVia.Core.Cli;
using GarteVia.Core.SystemModel;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Cli;

public class CliCommandsTests
{
    [Fact]
    public void A_support_bundle_is_saved_without_the_user_name_or_account_id()
    {
        var host = new FakeCliHost();

        var code = new CliApplication(new FakeSystemFacts(GamingDesktop.Facts), tweaks: [])
            .Run(CliParser.Parse(["--export-diagnostics", "Support"]), host);

        Assert.Equal(Codes.Ok, code);
        Assert.Equal(["MANIFEST.txt", "facts.json", "scan.json", "scan.txt"],
            host.Files.Keys.Select(k => k["Support\\".Length..]).Order(StringComparer.Ordinal));
        Assert.Contains("\"processUserName\": \"(redacted)\"", host.Files[@"Support\facts.json"]);
        Assert.All(host.Files.Values, file => Assert.DoesNotContain("player", file));
        Assert.All(host.Files.Values, file => Assert.DoesNotContain("S-1-5-21", file));
    }

    [Fact]
    public void Without_NVIDIA_the_fps_cap_gives_the_steps_by_hand_and_exit_3()
    {
        var amd = GamingDesktop.Facts with { Gpus = [new GpuFacts { Name = "AMD Radeon RX 7800 XT", PnpDeviceId = @"PCI\VEN_1002&DEV_747E" }] };
        var host = new FakeCliHost();

        var code = new CliApplication(tweaks: [], engines: new GuiRig().Cli(SystemInfoBuilder.Build(amd)))
            .Run(CliParser.Parse(["--fps-cap", "141"]), host);

        Assert.Equal(Codes.Blocked, code);
        Assert.StartsWith("No NVIDIA graphics card was found on this PC.", host.Error.ToString());
        Assert.Contains("  2. Turn on Frame Rate Target Control and set it to 141 FPS", host.Out.ToString());
    }
}
