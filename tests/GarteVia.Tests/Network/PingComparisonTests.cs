/*
 * Checks ping statistics over samples where null is a lost reply, and how two runs compare.
 */
using GarteVia.Core.NetworkTests;

namespace GarteVia.Tests.Network;

public class PingComparisonTests
{
    private static PingResult Run(params double?[] samples) =>
        new(DateTimeOffset.UnixEpoch, "Game server", "example.net", null, "Ethernet", null, samples);

    [Fact]
    public void Statistics_count_loss_and_jitter_and_a_clear_drop_reads_as_improved()
    {
        var before = Run(40, 44, null, 42, 46);
        var after = Run(20, 22, 21, 23);

        var stats = before.Statistics;
        var (verdict, note) = PingComparison.Compare(before, after);

        // Five sent and four back is 20% loss, and the replies 40, 44, 42 and 46 average 43. The
        // jitter expected next is the mean gap between those replies in order (4, 2, 4), which is
        // 10/3.
        Assert.Equal((5, 4, 20.0, 40.0, 43.0, 46.0), (stats.Sent, stats.Received, stats.LossPercent, stats.Min!.Value, stats.Average!.Value, stats.Max!.Value));
        Assert.Equal(10.0 / 3, stats.Jitter!.Value, 6);
        Assert.Equal(PingVerdict.Improved, verdict);
        Assert.Equal("Average 43 ms → 22 ms: 22 ms lower.", note);
        // The same two runs become not comparable once the adapter medium differs.
        Assert.Equal(PingVerdict.NotComparable, PingComparison.Compare(before, after with { AdapterMedium = "Wi-Fi" }).Verdict);
    }
}
