/*
 * Runs the ping page over the rig's fake desktop, which answers every ping in 12 ms. One run must
 * fill the table with one sample per probe and also produce a summary.
 */
using GarteVia.Core.NetworkTests;
using GarteVia.Presentation.Pages;

namespace GarteVia.Tests.Presentation;

public class PingTestViewModelTests
{
    [Fact]
    public async Task A_run_fills_the_table_with_every_ping_and_its_summary()
    {
        var rig = new GuiRig();
        rig.Desktop.PingMs = 12;
        // The target is this machine, saved as a custom host the way the page keeps them.
        rig.Settings.Save(rig.Settings.Load() with { CustomPingHosts = ["127.0.0.1"] });
        // The page gets a history store and the settings over the rig's in-memory store, so the
        // host saved above shows up as its one custom target.
        var page = new PingTestViewModel(new PingRunner(rig.Desktop, rig.Desktop, rig.Time, TimeSpan.Zero),
            new PingHistoryStore(rig.Store, rig.Paths), rig.Settings, rig.Desktop, rig.Time);
        page.SelectedTarget = page.Targets.Single(t => t.IsCustom);

        await page.RunCommand.ExecuteAsync(null);

        // PingRunner.Probes sets how many samples a run yields, and each sample equals the fake's
        // 12 ms.
        Assert.Equal(PingRunner.Probes, page.Samples.Count);
        Assert.All(page.Samples, ms => Assert.Equal(12, ms));
        Assert.True(page.HasResult);
        Assert.NotEmpty(page.ResultText);
    }
}
