using GarteVia.Core.Detection;
using GarteVia.Core.Hardware;
using GarteVia.Core.SystemModel;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Detection;

public class SmartDetectionTests
{
    [Fact]
    public void A_Windows_10_desktop_on_Balanced_without_Game_Mode_gets_tips_that_open_the_tweaks()
    {
        var system = SystemInfoBuilder.Build(GamingDesktop.Facts with
        {
            Os = GamingDesktop.Facts.Os with { Build = 19045 },
            ActivePowerSchemeName = "Balanced",
        });

        var checks = SmartDetection.Run(new DetectionFacts(system, HardwareDetails.Empty, [], [], false, [], new DateOnly(2026, 1, 1)));

        Assert.Equal(14, checks.Count);
        Assert.Equal(("Windows", CheckStatus.Tip), (checks[0].Area, checks[0].Status));
        Assert.Equal(CheckStatus.Good, checks[1].Status);
        Assert.Equal(["fps.ultimate-performance", "fps.game-mode-on"], checks.Select(c => c.TweakId).OfType<string>());
    }
}
