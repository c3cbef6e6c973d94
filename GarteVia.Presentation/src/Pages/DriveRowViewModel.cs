using GarteVia.Core.Actions;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// One fixed drive in the list, with when Windows and when we last optimised it. <see cref="LastRan"/> shows whichever of the
/// two last times is the more recent, "by" whoever ran it.
/// </summary>
public sealed record DriveRowViewModel(
    FixedDrive Drive,
    DateTimeOffset? WindowsLastRun,
    DateTimeOffset? OurLastRun,
    TimeZoneInfo Zone)
{
    /// <summary>Bound by the row: "Data (D:)".</summary>
    public string Display => Drive.Display;

    /// <summary>Bound by the row: "SSD · ReFS" or "HDD · ReFS".</summary>
    public string What => Drive.What;

    /// <summary>The "last optimised" fact: the more recent of the two last times, "by" whoever ran it, so a refresh that finds
    /// Windows already ran doesn't read as ours. "Last optimised: not known" while neither time is known.</summary>
    public string LastRan
    {
        get
        {
            // Read once so the comparison and both dates use the same value.
            DateTimeOffset latest = Latest;
            // Ties go to us: if both times are equal, the text says "by Combo's Tweaks".
            return latest == default ? Loc.T("Last optimised: not known")
                : OurLastRun == latest ? Loc.T($"Last optimised: {Date(Latest)} (by Combo's Tweaks)")
                : Loc.T($"Last optimised: {Date(Latest)} (by Windows)");
        }
    }

    /// <summary>The short form of <see cref="LastRan"/>: the more recent date alone, or "Not known" while neither time is known.</summary>
    public string LastRanChip => Latest == default ? Loc.T("Not known") : Date(Latest);

    /// <summary>The more recent of the drive's two last-run dates, whichever isn't known dropped out; <c>default</c> (midnight
    /// 1 January year one) when neither is known, so both callers read it as "not known".</summary>
    private DateTimeOffset Latest => new[] { WindowsLastRun, OurLastRun }.OfType<DateTimeOffset>().DefaultIfEmpty(default).Max();

    /// <summary>
    /// The pattern is itself localised, and converted into the row's zone first, so the day shown
    /// is local, not the stored offset's day.
    /// </summary>
    private string Date(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, Zone).ToString(Loc.T("d MMM yyyy"), Loc.DateCulture);
}
