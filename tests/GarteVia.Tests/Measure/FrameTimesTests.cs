using GarteVia.Core.Measure;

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
}
