using GarteVia.Core.Measure;
using GarteVia.Platform.Monitoring;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

public class MeasurePageTests
{
    private static (GuiRig Rig, MeasureViewModel Page) Measure(FakeMeasureTools tools)
    {
        var rig = new GuiRig();
        var shell = rig.Shell(s => s with { Frames = new PresentMonCapture(rig.Paths, tools), Pictures = tools });
        return (rig, shell.Pages.OfType<MeasureViewModel>().Single());
    }

    [Fact]
    public async Task A_downloaded_PresentMon_that_is_not_the_pinned_release_is_deleted_and_never_made_ready()
    {
        var (rig, page) = Measure(new FakeMeasureTools(new byte[PresentMonRelease.Bytes]));

        await page.GetToolCommand.ExecuteAsync(null);

        Assert.Equal("The downloaded PresentMon isn't the checked release, so it was deleted. Nothing was run.", page.Status);
        Assert.False(page.IsToolReady);
        Assert.False(File.Exists(rig.Paths.Tools.Append(PresentMonRelease.FileName + ".part").Value));
    }

    [Fact]
    public void The_result_picture_compares_the_latest_before_and_after_line_by_line()
    {
        var tools = new FakeMeasureTools([]);
        var (rig, page) = Measure(tools);
        var runs = new MeasureStore(rig.Store, rig.Paths);
        var when = DateTimeOffset.UtcNow;
        runs.Add(new MeasureRun("game.exe", when, MeasureLabel.Before, 60, new FrameStats(6000, 60, 100, 50, null, 10, 4)));
        runs.Add(new MeasureRun("game.exe", when.AddMinutes(5), MeasureLabel.After, 60, new FrameStats(7200, 60, 120, 52, null, 8.3, 2)));

        page.Target = new MeasureTarget("My game", "game.exe");
        page.CopyPictureCommand.Execute(null);

        var picture = tools.Copied!;
        Assert.Equal("My game", picture.Game);
        Assert.Equal(
        [
            new MeasureLine("Average FPS", "100 → 120", "+20%", Better: true),
            new MeasureLine("1% low", "50 → 52", "about the same"),
            new MeasureLine("Stutters", "4 → 2"),
        ], picture.Lines);
    }

    [Fact]
    public void A_run_added_while_the_history_is_in_use_leaves_the_history_as_it_was()
    {
        var rig = new GuiRig();
        var runs = new MeasureStore(rig.Store, rig.Paths);
        runs.Add(new MeasureRun("game.exe", DateTimeOffset.UtcNow, MeasureLabel.Before, 60, new FrameStats(6000, 60, 100, 50, null, 10, 4)));

        rig.Store.InUse.Add(rig.Paths.Measurements);
        runs.Add(new MeasureRun("game.exe", DateTimeOffset.UtcNow, MeasureLabel.After, 60, new FrameStats(7200, 60, 120, 52, null, 8.3, 2)));
        rig.Store.InUse.Clear();

        Assert.Equal(MeasureLabel.Before, Assert.Single(runs.Load()).Label);
    }
}
