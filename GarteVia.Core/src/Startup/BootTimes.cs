using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Startup;

/// <summary>How long the last restart really took, from the event log Windows already keeps.</summary>
/// <remarks>
/// Event 100 in Diagnostics-Performance (DiagnosticPolicyEngine) is written on every boot
/// and carries its own DegradationTime - seconds of the boot during which a foreground
/// application could not run. That is the duration that matters: it is the window the
/// person clicks through while things start, which is exactly what "faster startup" means.
/// Timing it ourselves would fold in this process's own startup and the display driver it
/// has to load.
/// </remarks>
public static class BootTimes
{
    private static readonly XNamespace Events = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>
    /// How many boots the figure is taken over. A rolling window rather than "since we last
    /// changed something", because that line is blurred: applying settings restarts
    /// explorer, and the new shell is what writes the next boot record - so a boot-based
    /// baseline read the change we had just made as the worst boot ever recorded. A window
    /// ages out on its own.
    /// </summary>
    public const int Recent = 10;

    /// <param name="eventXml">One event 100, as <c> wevtutil /e:xml </c> prints it.</param>
    /// <returns>null when the record is not a complete, valid boot record.</returns>
    public static BootRecord? Parse(string eventXml)
    {
        try
        {
            var root = XDocument.Parse(eventXml).Root;
            var when = root?.Element(Events + "System")?.Element(Events + "TimeCreated")
                ?.Attribute("SystemTime")?.Value;
            var data = root?.Element(Events + "EventData");
            // An unnamed Data element is keyed by the empty string, so it never matches a field
            // looked up by name.
            var fields = data?.Elements(Events + "Data").ToDictionary(d => (string?)d.Attribute("Name") ?? string.Empty, d => d.Value, StringComparer.Ordinal);
            // BootTime is the one required field; the other two are derived from it when absent.
            if (when is null || fields is null
                || !DateTimeOffset.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _)
                || Ms(fields, "BootTime") is not { } total)
            {
                return null;
            }
            // Without a main-path figure the whole boot counts as main path, which makes the
            // post-boot part zero below.
            var main = Ms(fields, "MainPathBootTime") ?? total;
            // For example, a BootTime of 40000 ms and a MainPathBootTime of 25000 ms give 15 s
            // after the main path.
            var after = Ms(fields, "BootPostBootTime") ?? total - main;
            // A boot that took nothing, or more than an hour, is not a real boot record.
            return total <= TimeSpan.Zero || total > TimeSpan.FromHours(1)
                ? null
                : new BootRecord(DateTimeOffset.Parse(when, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal), total, main, after);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs and separators, so a negative or formatted value reads as
    /// absent.
    /// </summary>
    private static TimeSpan? Ms(Dictionary<string, string> data, string name)
        => data.TryGetValue(name, out var raw) && long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var ms)
            ? TimeSpan.FromMilliseconds(ms) : null;

    /// <summary>
    /// The last boot against the usual one over the most recent boots, and - once there are
    /// at least two boots on either side of <paramref name="firstChange"/> - the usual boot
    /// before it against the usual boot since.
    /// </summary>
    /// <returns>null when there are no boots at all.</returns>
    public static BootSummary? Summarise(IReadOnlyList<BootRecord> boots, DateTimeOffset? firstChange)
    {
        ArgumentNullException.ThrowIfNull(boots);
        if (boots.Count == 0)
        {
            return null;
        }
        // Newest first, so the last boot is newest[0] whatever order the caller passed the records
        // in.
        var newest = boots.OrderByDescending(b => b.When).ToList();
        var recent = newest.Take(Recent).ToList();
        TimeSpan? before = null;
        TimeSpan? since = null;
        var beforeCount = 0;
        var sinceCount = 0;
        if (firstChange is { } first)
        {
            // A boot stamped exactly at the first change counts as "since", never "before".
            var earlier = newest.Where(x => x.When < first).Take(Recent).ToList();
            var later = newest.Where(x => x.When >= first).Take(Recent).ToList();
            // One boot on a side is not a usual figure, so both medians stay null until each side
            // has at least two.
            if (earlier.Count >= 2 && later.Count >= 2)
            {
                (before, beforeCount, since, sinceCount) = (Median(earlier), earlier.Count, Median(later), later.Count);
            }
        }
        return new BootSummary(newest[0], Median(recent), recent.Min(x => x.Total), recent.Count, before, beforeCount, since, sinceCount);
    }

    private static TimeSpan Median(List<BootRecord> boots)
    {
        var sorted = boots.Select(b => b.Total).Order().ToList();
        if (sorted.Count % 2 == 1)
        {
            return sorted[sorted.Count / 2];
        }
        // With an even count the two middle totals are averaged: 20 s and 30 s give 25 s.
        return (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2d;
    }

    /// <summary>
    /// A duration as a person reads it: tenths of a second under ten seconds, whole seconds
    /// above that, and minutes with the seconds left over from a minute on.
    /// </summary>
    public static string Text(TimeSpan time)
    {
        var seconds = time.TotalSeconds;
        if (seconds < 10d)
        {
            // 9.96 s stays in this branch and prints as "10.0 s".
            return Loc.T($"{seconds:0.0} s");
        }
        // Rounding happens after the tenths branch, so 59.6 s becomes 60 and prints as "1 min"
        // rather than "60 s".
        var whole = (int)Math.Round(seconds, MidpointRounding.AwayFromZero);
        if (whole >= 60)
        {
            return whole % 60 != 0
                ? Loc.T($"{whole / 60} min {whole % 60} s")
                : Loc.T($"{whole / 60} min");
        }
        return Loc.T($"{whole} s");
    }
}
