using GarteVia.Core.Cli;
using GarteVia.Core.SystemModel;
using GarteVia.Platform.Timing;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Cli;

public class CliTimerTestTests
{
    [Fact]
    public void The_timer_test_reports_the_whole_time_Sleep_1_takes()
    {
        var engines = new FakeEngines(_ => throw new NotSupportedException(), SystemInfoBuilder.Build(GamingDesktop.Facts))
        {
            Timer = new FakeTimer([]),
            SleepProbe = new WindowsTimer(),
        };
        var host = new FakeCliHost();

        Assert.Equal(0, new CliApplication(tweaks: [], engines: engines).Run(CliParser.Parse(["--timer-test", "--samples", "10"]), host));
        // Sleep(1) never comes back before the 1 ms it asks for.
        Assert.Matches(@"Sleep\(1\) took [1-9]\d*\.\d\d ms on average", host.Out.ToString());
    }
}
