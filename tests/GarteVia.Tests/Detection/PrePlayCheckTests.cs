using GarteVia.Core.Detection;
using GarteVia.Core.Games;
using GarteVia.Core.Monitoring;
using GarteVia.Core.SystemModel;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Detection;

public class PrePlayCheckTests
{
    [Fact]
    public void A_laptop_on_battery_with_a_cap_above_refresh_and_a_busy_program_gets_its_warnings()
    {
        var laptop = SystemInfoBuilder.Build(GamingDesktop.Facts with { ChassisTypes = [10], HasBattery = true, OnBattery = true });
        var busy = new BusyProgram("chrome", "Google Chrome", null, 40, 0, 0, [1]);

        var checks = PrePlayCheck.Run(new PrePlayFacts(laptop, true, [new ActiveCap("NVIDIA", "240 FPS", IsCapping: true, Fps: 240)], busy, ["Medal"], false));

        Assert.Equal(
            [CheckStatus.Warning, CheckStatus.Info, CheckStatus.Good, CheckStatus.Unknown, CheckStatus.Tip, CheckStatus.Tip, CheckStatus.Tip],
            checks.Select(c => c.Status));
        Assert.Contains("(140 FPS)", checks[4].Advice);
        Assert.Equal("Medal.tv", checks[6].Value);
    }
}
