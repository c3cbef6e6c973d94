/*
 * Formats a byte count as a localized size string using the largest 1024-based unit it reaches.
 * TB, GB and MB show one decimal place and KB shows none, with invariant-culture digits so the
 * text passed to Loc.T is the same on every locale.
 */
using System.Globalization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Cleaning;

/// <summary>Byte counts in Explorer units — 1 KB is 1024 bytes.</summary>
public static class Bytes
{
    public static string Format(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024 * 1024) return Loc.T($"{Number(bytes / 1099511627776.0, "0.0")} TB");
        if (bytes >= 1024L * 1024 * 1024)        return Loc.T($"{Number(bytes / 1073741824.0,    "0.0")} GB");
        if (bytes >= 1024L * 1024)               return Loc.T($"{Number(bytes / 1048576.0,       "0.0")} MB");
        // KB is rounded to a whole number, so 1800 bytes gives 1.76 and then "2 KB".
        if (bytes >= 1024L)                      return Loc.T($"{Number(bytes / 1024.0, "0")} KB");
        return Loc.T($"{bytes.ToString(CultureInfo.InvariantCulture)} bytes");
    }

    private static string Number(double value, string format) =>
        value.ToString(format, CultureInfo.InvariantCulture);
}
