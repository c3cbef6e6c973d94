using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Services;

/// <summary>One day the window counts down to in the season.</summary>
/// <param name="Day">which day it is.</param>
/// <param name="Target">the moment it starts, in the clock's own zone (the kind is Unspecified).</param>
/// <param name="Left">how long is left. Never negative.</param>
public sealed record SeasonCountdown(SeasonDay Day, DateTime Target, TimeSpan Left);

/// <summary>
/// The Christmas and New Year calendar: which day it is, what is counted down to, and the greetings.
/// </summary>
/// <remarks>
/// Everything that draws goes through here, so the calendar has exactly one reading.
/// <para>
/// Every figure is worked out from the system clock, in its zone: nothing is fetched, and nothing follows where the computer is. Countdowns are
/// in the clock's own terms, so they agree with every other figure in the app.
/// </para>
/// </remarks>
public static class ChristmasSeason
{
    /// <summary>What the computer clock says now, converted into its own zone.</summary>
    public static DateTime LocalNow(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        // Converting with the provider's own zone keeps tests that swap the TimeProvider off the
        // machine's zone.
        return TimeZoneInfo.ConvertTime(time.GetUtcNow(), time.LocalTimeZone).DateTime;
    }

    /// <summary>All of December and 1 January.</summary>
    public static bool IsOn(DateTime local) => local.Month == 12 || local.Month == 1 && local.Day == 1;

    /// <summary>
    /// Which of the two days it is: 25 December, 1 January, or neither.
    /// </summary>
    public static SeasonDay Today(DateTime local) => (local.Month, local.Day) switch
    {
        (12, 25) => SeasonDay.Christmas,
        (1, 1) => SeasonDay.NewYear,
        _ => SeasonDay.None,
    };

    /// <summary>The year behind a greeting: 25 December 2026 is 2026, and 1 January 2027 is 2027.</summary>
    public static int Year(DateTime local) => local.Year;

    /// <summary>
    /// What the season counts down to, nearest target first: Christmas while it is still ahead in December, then the new year.
    /// Empty outside December.
    /// </summary>
    public static IReadOnlyList<SeasonCountdown> Countdowns(TimeProvider time)
    {
        var local = LocalNow(time);

        // Outside December there is nothing to count down to; 1 January gets its greeting, not a
        // countdown.
        if (local.Month != 12)
        {
            return [];
        }

        var counting = new List<SeasonCountdown>();
        if (local.Day < 25)
        {
            // Only before the 25th: on Christmas Day itself only the new year is counted down to.
            counting.Add(Until(SeasonDay.Christmas, new DateTime(local.Year, 12, 25), time));
        }

        // Year + 1 because this is always December: 15 December 2026 counts down to 1 January
        // 2027.
        counting.Add(Until(SeasonDay.NewYear, new DateTime(local.Year + 1, 1, 1), time));
        return counting;
    }

    /// <summary>
    /// Clamped so a moment just past the target reads 00:00:00, never a negative time.
    /// </summary>
    private static SeasonCountdown Until(SeasonDay day, DateTime target, TimeSpan left) => new(day, target, left < TimeSpan.Zero ? TimeSpan.Zero : left);

    // The target is named in the clock's zone, taken to UTC, and subtracted from now.
    private static SeasonCountdown Until(SeasonDay day, DateTime target, TimeProvider time)
    {
        // 1 January 00:00 does not exist where the clocks jump forward at midnight, so the conversion would throw mid-draw.
        var zone = time.LocalTimeZone;
        // Moved an hour ahead so it lands after the skipped hour, on a time the zone has.
        var stated = zone.IsInvalidTime(target) ? target.AddHours(1) : target;
        var expiry = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(stated, DateTimeKind.Unspecified), zone);
        // The unshifted target is kept for showing, so the label still reads midnight.
        return Until(day, target, new DateTimeOffset(expiry, TimeSpan.Zero) - time.GetUtcNow());
    }

    /// <summary>"3 days, 04:12:33", or "04:12:33" when less than a day is left, zero-padded.</summary>
    public static string Left(TimeSpan left)
    {
        // Only hours, minutes and seconds; whole days are added separately, so 27 hours reads "1
        // day, 03:00:00".
        var clock = $"{left.Hours:00}:{left.Minutes:00}:{left.Seconds:00}";
        return left.Days == 0
            ? clock
            : Loc.T(left.Days, $"{left.Days} day, {clock}", $"{left.Days} days, {clock}");
    }

    /// <summary>Which remembered note belongs to the day, as an unchanging text. Empty when there is no note to remember.</summary>
    /// <remarks>
    /// The key joins the day with the year, so each note is shown once a year.
    /// </remarks>
    public static string GreetingKey(SeasonDay day, DateTime local) => day switch
    {
        SeasonDay.Christmas => $"christmas-{local.Year}",
        SeasonDay.NewYear => $"new-year-{local.Year}",
        _ => string.Empty,
    };

    /// <summary>The greeting's title: on 1 January the year lands in it ("Happy New Year 2027!").</summary>
    public static string GreetingTitle(SeasonDay day, DateTime local) => day == SeasonDay.NewYear ? Loc.T($"Happy New Year {local.Year}!") : Loc.T("Merry Christmas!");

    /// <summary>The line beneath the title, with the first name when there is one.</summary>
    public static string GreetingLine(SeasonDay day, string? firstName) => day == SeasonDay.NewYear
        ? firstName is { Length: > 0 } ? Loc.T($"Have a great year, {firstName}. Thanks for using Combo's Tweaks.") : Loc.T("Have a great year. Thanks for using Combo's Tweaks.")
        : firstName is { Length: > 0 } ? Loc.T($"Have a lovely Christmas, {firstName}. Thanks for using Combo's Tweaks.") : Loc.T("Have a lovely Christmas. Thanks for using Combo's Tweaks.");

    /// <summary>
    /// What Home's little greeting says: New Year in January, Christmas otherwise, with the first name when there is one.
    /// </summary>
    public static string HomeGreeting(DateTime local, string? firstName) => local.Month == 1
        ? firstName is { Length: > 0 } ? Loc.T($"Happy New Year, {firstName}!") : Loc.T("Happy New Year!")
        : firstName is { Length: > 0 } ? Loc.T($"Merry Christmas, {firstName}!") : Loc.T("Merry Christmas!");
}
