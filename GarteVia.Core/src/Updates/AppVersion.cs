using System.Globalization;

namespace GarteVia.Core.Updates;

/// <summary>
/// A <c>major.minor.patch[-pre-release]</c> version, ordered as semantic versions are: a pre-release sorts before
/// the release with the same numbers.
/// </summary>
public readonly record struct AppVersion(int Major, int Minor, int Patch, string? PreRelease = null) : IComparable<AppVersion>
{
    /// <summary>Whether this names a pre-release.</summary>
    public bool IsPreRelease => !string.IsNullOrEmpty(PreRelease);

    /// <summary>Parses <c>1.2.3</c> or <c>1.2.3-pre.4</c>; build metadata after <c>+</c> is ignored.</summary>
    /// <exception cref="FormatException">The text is not such a version.</exception>
    public static AppVersion Parse(string text) =>
        TryParse(text, out var v) ? v : throw new FormatException($"'{text}' is not a version.");

    /// <summary>Parses <c>1.2.3</c> or <c>1.2.3-pre.4</c>; false for anything else.</summary>
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var core = text.Trim().Split('+')[0];
        var dash = core.IndexOf('-', StringComparison.Ordinal);
        var pre = dash < 0 ? null : core[(dash + 1)..];
        var parts = (dash < 0 ? core : core[..dash]).Split('.');
        if (parts.Length != 3 || pre is "" || !parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit))) return false;
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var patch)) return false;
        version = new AppVersion(major, minor, patch, pre);
        return true;
    }

    /// <inheritdoc />
    public int CompareTo(AppVersion other)
    {
        var c = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        if (c != 0 || IsPreRelease == other.IsPreRelease) return c != 0 || !IsPreRelease ? c : ComparePreRelease(PreRelease!, other.PreRelease!);
        return IsPreRelease ? -1 : 1;
    }

    // Dot-separated identifiers: numbers compare as numbers and sort before words; a shorter list that matches
    // so far sorts first.
    private static int ComparePreRelease(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            bool xn = long.TryParse(x[i], NumberStyles.None, CultureInfo.InvariantCulture, out var xv);
            bool yn = long.TryParse(y[i], NumberStyles.None, CultureInfo.InvariantCulture, out var yv);
            var c = xn && yn ? xv.CompareTo(yv) : xn != yn ? (xn ? -1 : 1) : string.CompareOrdinal(x[i], y[i]);
            if (c != 0) return c;
        }
        return x.Length.CompareTo(y.Length);
    }

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

    /// <inheritdoc />
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}") + (IsPreRelease ? "-" + PreRelease : string.Empty);
}
