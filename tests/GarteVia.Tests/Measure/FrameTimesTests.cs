using GarteVia.Core.Measure;
using GarteVia.Core.Monitoring;

namespace GarteVia.Tests.Measure;

public class FrameTimesTests
{
    [Fact]
    public void A_PresentMon_capture_gives_the_frame_rate_the_lows_and_the_stutters()
    {
        // 198 frames of 10 ms and two hitches of 40 ms, plus a row with no number.
        var rows = Enumerable.Repeat("game.exe,42,10.0", 198).Concat(["game.exe,42,40.0", "game.exe,42,", "game.exe,42,40.0"]);
        var csv = new StringReader(string.Join('\n', rows.Prepend("Application,ProcessID, msBetweenPresents ")));

        var stats = FrameTimes.Analyse(FrameTimes.FromPresentMonCsv(csv))!;

        Assert.Equal(200, stats.Frames);
        Assert.Equal(200 * 1000.0 / 2060, stats.AverageFps, 6);
        Assert.Equal(100, stats.Low1Fps, 6);
        Assert.Null(stats.Low01Fps);
        Assert.Equal(2, stats.Stutters);
    }

    [Fact]
    public void A_program_that_spiked_just_before_each_stutter_is_named_as_the_suspect()
    {
        // Twenty half-second slices; the updater is busy at 2.0-2.5 s and 7.0-7.5 s, and the game
        // stutters half a second after each.
        var slices = Enumerable.Range(0, 20).Select(i => new UsageSlice(
            TimeSpan.FromSeconds(i * 0.5), TimeSpan.FromSeconds(i * 0.5 + 0.5),
            [new BusyProgram("updater", "Updater", null, i is 4 or 14 ? 50 : 0, 0, 0, [])])).ToList();

        var suspects = StutterFinder.Suspects([TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(8)], slices, []);

        Assert.Equal("updater", Assert.Single(suspects!).Name);
    }
}
