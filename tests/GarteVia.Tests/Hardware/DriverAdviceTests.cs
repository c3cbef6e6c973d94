/*
 * Checks the age warning for an old graphics driver and the status text that explains it.
 */
using GarteVia.Core.Hardware;
using GarteVia.Core.SystemModel;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Hardware;

public class DriverAdviceTests
{
    [Fact]
    public void A_Game_Ready_driver_over_a_year_old_gets_a_warning()
    {
        var system = SystemInfoBuilder.Build(GamingDesktop.Facts with
        {
            Gpus = [GamingDesktop.Facts.Gpus[0] with { DriverDate = new DateOnly(2024, 9, 1) }],
        });

        // The date passed in is 16 months after the driver date. The 560.94 below is the last five
        // digits of the driver version in GamingDesktop.Facts.
        var advice = Assert.Single(DriverAdvice.For(system, new DateOnly(2026, 1, 15)));

        Assert.Equal((GpuDriverLine.NvidiaGameReady, "560.94", HardwareTipKind.Warning), (advice.Line, advice.Installed, advice.Status));
        Assert.Equal("Yours is 560.94, from September 2024 (16 months old). Over a year old: newer games may need a newer driver.", advice.StatusText);
    }
}
