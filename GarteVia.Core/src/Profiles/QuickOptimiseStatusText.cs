using GarteVia.Core.Localization;

namespace GarteVia.Core.Profiles;

/// <summary>Renders the status text shown on the Smart settings page.</summary>
/// <remarks>
/// Pure functions, so the wording is covered by tests rather than checked by eye.
/// Dates are rendered here, in the viewer's time zone and their language, because
/// <see cref="QuickOptimiseStatus.LastRunUtc"/> is always UTC.
/// </remarks>
public static class QuickOptimiseStatusText
{
    /// <summary>What Quick Optimise does, shown before anyone has run it.</summary>
    public static string Intro => Loc.T("Quick Optimise picks Safe tweaks for this PC. You see every change first, and Undo puts them back.");

    /// <summary>When <paramref name="utc"/> happened, in words a player understands.</summary>
    /// <remarks>
    /// Says "today" and "yesterday" rather than a count of hours. In the player's time
    /// zone, because that is where "today" is.
    /// </remarks>
    public static string When(DateTimeOffset utc, DateTimeOffset now, TimeZoneInfo zone, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(culture);

        // Dates are compared in the player's zone, not UTC: a run at 23:30 UTC can already be
        // tomorrow locally. Only the date part is kept, so the difference below counts calendar
        // days rather than elapsed hours.
        var then = TimeZoneInfo.ConvertTime(utc, zone).Date;
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;

        // A negative count, a run that is dated after now, falls through to the date branch, never
        // to "today".
        return (today - then).Days switch
        {
            0 => Loc.T("today"),
            1 => Loc.T("yesterday"),

            // The year only when it is not this one.
            // The player's language's date format, not the fixed one the rest of
            // the app's dates are written in: this sentence is read as if a person
            // wrote it, and a fixed format is the one giving it away. English keeps
            // whatever culture the caller said, so the tests stay put.
            _ => then.Year == today.Year
                ? then.ToString(Loc.T("d MMM"), Loc.Language == AppLanguages.English ? culture : Loc.DateCulture)
                : then.ToString(Loc.T("d MMM yyyy"), Loc.Language == AppLanguages.English ? culture : Loc.DateCulture),
        };
    }

    /// <summary>How many days ago <paramref name="utc"/> was, in the player's day.</summary>
    /// <remarks>
    /// The same "day" <see cref="When"/> uses: a run seen tomorrow morning is "yesterday",
    /// not an age from the minutes between them.
    /// </remarks>
    private static int DaysAgo(DateTimeOffset utc, DateTimeOffset now, TimeZoneInfo zone) =>
        (TimeZoneInfo.ConvertTime(now, zone).Date - TimeZoneInfo.ConvertTime(utc, zone).Date).Days;

    /// <summary>The headline: what happened the last time, and how long ago.</summary>
    public static string Title(QuickOptimiseStatus status, DateTimeOffset now, TimeZoneInfo zone, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Both flags are needed: an optimised state with no recorded run time has nothing to say
        // "when" about, so it reads as not optimised.
        if (!status.IsOptimised || !status.LastRunUtc.HasValue)
        {
            return Loc.T("Not optimised yet");
        }

        var when = status.LastRunUtc.Value;

        // Checked only after the early return, so a never-run status renders without a zone or
        // culture.
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(culture);

        // "Yesterday" and a date written out when it was a different day: naming
        // it both was the same thing said twice, once worse than the other.
        return DaysAgo(when, now, zone) switch
        {
            0 => Loc.T("Optimised today"),
            1 => Loc.T("Optimised yesterday"),
            _ => Loc.T($"Optimised on {When(when, now, zone, culture)}"),
        };
    }

    /// <summary>
    /// The consequence, before any reason.
    /// </summary>
    /// <remarks>
    /// Null for a player who has never run it: there is nothing yet to count, and
    /// "nothing is active" would read as a complaint about work not done.
    /// </remarks>
    public static string? Count(QuickOptimiseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        return status.IsOptimised
            ? status.IsPartlyActive
                ? Loc.T($"{status.Active} of {status.Total} still active")
                : Loc.T(status.Active, $"{status.Active} change active", $"{status.Active} changes active")
            : null;
    }

    /// <summary>The standing note, when there is one.</summary>
    /// <remarks>
    /// Shown on the page and on the Today header, so the change arrives where a
    /// player is most likely to find it rather than only where they are looking.
    /// The diff does not need to be opened to learn something new has shown up.
    /// </remarks>
    public static string? Pill(QuickOptimiseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        return status.HasNewPicks
            ? Loc.T(status.NewPicks.Count, $"{status.NewPicks.Count} new recommendation", $"{status.NewPicks.Count} new recommendations")
            : null;
    }

    /// <summary>The whole line, for anywhere there is room for it.</summary>
    public static string Line(QuickOptimiseStatus status, DateTimeOffset now, TimeZoneInfo zone, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(status);

        // A run that was done and then everything put back is the case the plain "not
        // optimised" line got wrong: that player did optimise, and read that they hadn't.
        if (status.State == QuickOptimiseState.AllUndone && status.LastRunUtc is { } ran)
        {
            return Loc.T($"Your last run ({When(ran, now, zone, culture)}) was undone. {Intro}");
        }

        if (!status.IsOptimised)
        {
            return Intro;
        }

        if (status.IsPartlyActive)
        {
            var moved = new List<string>();
            // Either count can be zero on its own; only the non-zero ones are named, so the
            // sentence never says "0 were undone".
            if (status.Undone > 0)
            {
                moved.Add(Loc.T(status.Undone, $"{status.Undone} was undone", $"{status.Undone} were undone"));
            }

            if (status.ChangedBack > 0)
            {
                moved.Add(Loc.T($"Windows changed {status.ChangedBack} back"));
            }

            // "Review" when there is something new for them to judge, "View"
            // when it is only what they decided before: the verb is the difference
            // between a page asking for a decision and one confirming one.
            var verb = status.HasNewPicks ? Loc.T("Review") : Loc.T("View");

            // Partly active with neither count set still needs a line, so it falls back to
            // pointing at the page.
            if (moved.Count == 0)
            {
                return Loc.T($"{verb} shows what Quick Optimise changed.");
            }

            // At most two reasons exist, so two is the only joined case; one reason is used as it
            // is.
            var why = moved.Count == 2 ? Loc.T($"{moved[0]}, and {moved[1]}") : moved[0];

            // The plural follows how many changes are off, not how many reasons were named: 3 of 5
            // active gives 2, so "put them back".
            return Loc.T(
                status.Total - status.Active,
                $"{why}. {verb} shows which, and can put it back.",
                $"{why}. {verb} shows which, and can put them back.");
        }

        if (!status.HasNewPicks)
        {
            return Loc.T("Quick Optimise's changes are on. View shows them; Undo all puts every one back.");
        }

        // Reached only when everything is active and there are new picks.
        return Loc.T("New picks for this PC since your last run: Review shows them.");
    }
}
