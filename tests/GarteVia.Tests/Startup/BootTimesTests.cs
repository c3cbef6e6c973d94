/*
 * Parses boot event XML into records and summarises them around the time of the first tweak. Event
 * builds one event with event id 100, a creation time, and the total and main-path boot times in
 * milliseconds.
 */
using GarteVia.Core.Startup;

namespace GarteVia.Tests.Startup;

public class BootTimesTests
{
    private static string Event(string when, int bootMs, int mainPathMs) => $"""
        <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
          <System><EventID>100</EventID><TimeCreated SystemTime="{when}"/></System>
          <EventData><Data Name="BootTime">{bootMs}</Data><Data Name="MainPathBootTime">{mainPathMs}</Data></EventData>
        </Event>
        """;

    [Fact]
    public void Boot_events_give_the_last_boot_the_usual_one_and_the_change_since_the_first_tweak()
    {
        var boots = new[]
        {
            Event("2026-01-01T08:00:00.000Z", 40000, 25000),
            Event("2026-01-02T08:00:00.000Z", 30000, 20000),
            Event("2026-01-03T08:00:00.000Z", 20000, 15000),
            Event("2026-01-04T08:00:00.000Z", 24000, 16000),
        }.Select(BootTimes.Parse).OfType<BootRecord>().ToList();

        // The cutoff falls between the second and third boots, so the first two count as before
        // and the last two as since.
        var summary = BootTimes.Summarise(boots, new DateTimeOffset(2026, 1, 3, 0, 0, 0, TimeSpan.Zero))!;

        // The last boot took 24 s in total and 16 s to the desktop, which leaves 8 s after it.
        Assert.Equal((TimeSpan.FromSeconds(24), TimeSpan.FromSeconds(16), TimeSpan.FromSeconds(8)), (summary.Last.Total, summary.Last.ToDesktop, summary.Last.AfterDesktop));
        // Typical is the median of 20, 24, 30 and 40: (24 + 30) / 2 = 27. Fastest is 20.
        Assert.Equal((TimeSpan.FromSeconds(27), TimeSpan.FromSeconds(20)), (summary.Typical, summary.Fastest));
        // Before averages 40 and 30 to 35; Since averages 20 and 24 to 22.
        Assert.Equal((TimeSpan.FromSeconds(35), TimeSpan.FromSeconds(22)), (summary.Before!.Value, summary.Since!.Value));
        // Text with no boot data parses to null, which OfType above would drop.
        Assert.Null(BootTimes.Parse("<Event>not a boot</Event>"));
    }
}
