using System.Globalization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Licensing;

/// <summary>Phrasing for the time left on a licence that ends.</summary>
public static class LicenceTime
{
    /// <summary>
    /// How long is left, in writing: "2m", "1h 34m" (always the minutes, once there are hours),
    /// "2d 1h 3m", "1w 0d 14h 2m" (always the rest, once there are weeks), and "less than a minute"
    /// for the last little bit. "0d"/"0h" keep the order steady instead of silently dropping a unit,
    /// and the digits are the invariant culture's.
    /// </summary>
    public static string Left(TimeSpan left)
    {
        // Under a minute, including zero and negative spans, gives a phrase instead of "0m".
        if (left < TimeSpan.FromMinutes(1))
        {
            return Loc.T("less than a minute");
        }
        // Truncated to whole minutes: 59.9 minutes gives "59m", never rounded up.
        var minutes = (long)left.TotalMinutes;
            var days = minutes / 60 / 24;
        // Example: 10,082 minutes = 7 days, 0 hours, 2 minutes, so w=1, d=0, h=0, m=2 gives "1w 0d
        // 0h 2m".
        long w = days / 7, d = days % 7, h = minutes / 60 % 24, m = minutes % 60;
        return w > 0 ? Loc.T($"{Digits(w)}w {Digits(d)}d {Digits(h)}h {Digits(m)}m")
            : d > 0 ? Loc.T($"{Digits(d)}d {Digits(h)}h {Digits(m)}m")
            : h > 0 ? Loc.T($"{Digits(h)}h {Digits(m)}m")
            : Loc.T($"{Digits(m)}m");
    }

    internal static string Digits(long v) => v.ToString(CultureInfo.InvariantCulture);
}
