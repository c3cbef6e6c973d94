/*
 * Checks the bufferbloat grade from idle and loaded latencies, and that a timed-out run gets no
 * grade and no summary.
 */
using GarteVia.Core.NetworkTests;

namespace GarteVia.Tests.Network;

public class BufferbloatResultTests
{
    [Theory]
    [InlineData(20.0, 45.0, 50.0, "A")]
    [InlineData(20.0, 45.0, 120.0, "C")]
    [InlineData(20.0, 500.0, 30.0, "F")]
    [InlineData(20.0, null, 30.0, "F")]
    [InlineData(null, 45.0, 30.0, "?")]
    public void The_worse_direction_under_load_sets_the_grade(double? idle, double? download, double? upload, string grade)
    {
        // The worse of download and upload sets the grade. A missing idle value gives ?, and a
        // missing loaded value gives F.
        Assert.Equal(grade, new BufferbloatResult(idle, download, upload, 60, 0).Grade);
    }

    [Fact]
    public void A_run_that_timed_out_gets_no_grade()
    {
        var result = new BufferbloatResult(20, 45, 50, 60, 0) { Problem = BufferbloatProblem.TimedOut };

        Assert.Equal("?", result.Grade);
        Assert.Equal(string.Empty, result.Summary(ms => $"{ms}"));
    }
}
