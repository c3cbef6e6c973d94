/*
 * Checks that closing the app hands a running crosshair to the tray only when Keep running is set,
 * and only once even if Shutdown is called twice.
 */
using GarteVia.Core.Crosshair;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

public class CrosshairHandOffTests
{
    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void Closing_the_app_hands_a_running_crosshair_to_the_tray_once_when_it_is_kept(bool keep, int handOffs)
    {
        var rig = new GuiRig();
        rig.Settings.Save(new AppSettings { Crosshair = new CrosshairSettings { On = true } });
        var crosshair = new FakeCrosshair();
        var shell = rig.Shell(s => s with { Crosshair = crosshair, CrosshairTray = crosshair });

        shell.Pages.OfType<CrosshairViewModel>().Single().KeepRunning = keep;
        // The second Shutdown must not add a second hand-off.
        shell.Shutdown();
        shell.Shutdown();

        Assert.Equal(handOffs, crosshair.HandOffs);
    }
}
