using System.Globalization;
using System.Text.RegularExpressions;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Games;

/// <summary>
/// Season is a string, not a number, so it can hold "X" and "OG" as well as digits.
/// </summary>
public sealed record OgFortniteSeason(int Chapter, string Season);

public sealed record OgFortniteBuild(
    string Launcher,
    string Version,
    OgFortniteSeason? Season,
    WinPath Folder,
    WinPath Program,
    WinPath Logo);

/// <summary>
/// Old Fortnite builds, for the people who asked. "Signed-build launcher" means one
/// that picks its Fortnite version from a version number. The only one here is the
/// Retrac Launcher.
/// </summary>
/// <remarks>
/// <para>
/// Builds are looked for in the interactive user's AppData\Local\launcher.retrac.site.
/// A build counts only once FortniteClient-Win64-Shipping.exe is in it, so a
/// half-finished download is never offered as a launch target.
/// </para>
/// <para>
/// A build folder gets no name parsing beyond the version number.
/// </para>
/// </remarks>
public static partial class OgFortnite
{
    /// <summary>
    /// Folder name under the user's LocalAppData where the launcher keeps its builds.
    /// </summary>
    private const string RetracData = "launcher.retrac.site";

    // Where a build's program file sits.
    private static readonly string[] ProgramParts =
        ["FortniteGame", "Binaries", "Win64", "FortniteClient-Win64-Shipping.exe"];

    /// <summary>
    /// Every Fortnite build the machine has a signed-build launcher for. Empty when
    /// there is none, or when the Windows user's own folders cannot be determined.
    /// The game's own install is not among them.
    /// </summary>
    public static IReadOnlyList<OgFortniteBuild> Find(IGameFileReader files)
    {
        // A null reader throws rather than returning an empty list.
        ArgumentNullException.ThrowIfNull(files);
        var user = files.InteractiveUser;
        if (user is null)
        {
            // Without the Windows user's own folders there is nowhere to look.
            return [];
        }

        // Every entry under this folder is treated as a candidate build folder; the listing is
        // sorted case-insensitively, so results come back in name order.
        var retrac = user.LocalAppData.Append(RetracData);
        var found = new List<OgFortniteBuild>();
        foreach (var folder in files.List(retrac, "*", true).Order(StringComparer.OrdinalIgnoreCase))
        {
            // A name that cannot be appended as a path part is skipped instead of failing the
            // whole search.
            if ((Under(retrac, [folder]) is not { } path) || Under(path, ProgramParts) is not { } program)
            {
                continue;
            }

            // No shipping program means the build is unfinished or not a build at all, so it is
            // never offered.
            if (!files.FileExists(program))
            {
                continue;
            }

            // A folder without a matching version still counts as a build, with a null Version and
            // a null Season.
            var version = VersionOf(folder);
            found.Add(new(
                "Retrac",
                version,
                version is null ? null : SeasonOf(version),
                path,
                program,
                RetracLogo(files, user) ?? program));
        }

        return found;
    }

    /// <summary>
    /// Retrac's own icon, from its install folder: one sits under Program Files,
    /// one under the user's AppData. Null when neither exists, and the build's
    /// program stands in for it.
    /// </summary>
    private static WinPath? RetracLogo(IGameFileReader files, UserProfilePaths user)
    {
        // Program Files is checked first, then the per-user install; the first one that exists
        // wins.
        WinPath?[] choices = [(files.ProgramFiles is { } pf) ? Under(pf, ["Retrac", "retrac.exe"]) : null, Under(user.LocalAppData, ["Programs", "Retrac", "retrac.exe"])];
        foreach (var choice in choices)
        {
            if (choice is { } path && files.FileExists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>The version number in a folder name, "Release-12.41": what
    /// a build is taken by. Null when the name has none.</summary>
    public static string? VersionOf(string buildFolder)
    {
        // Only the first "Release-" match counts; group 1 is just the number, e.g.
        // "Release-12.41-CL" gives "12.41".
        ArgumentNullException.ThrowIfNull(buildFolder);
        var match = ReleaseVersion().Match(buildFolder);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Which season a build number came out in, by its major version. Null when
    /// the version is not one a season shipped.
    /// </summary>
    public static OgFortniteSeason? SeasonOf(string version)
    {
        ArgumentNullException.ThrowIfNull(version);
        var parts = version.Split('.');
        // NumberStyles.None rejects signs and spaces, so "-1.0" or " 3" give null here.
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major))
        {
            return null;
        }

        // Minor defaults to 0 when missing or not a plain number; only major 1 looks at it, e.g.
        // "1.8" is season 2 and "1.7" is season 1.
        var minor = (parts.Length > 1) && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m) ? m : 0;
        // Arms are tested in order, so each "<=" only covers majors above the arm before it: 11
        // gives chapter 2 season 1, 19 gives chapter 3 season 1, 23 gives chapter 4 season 1, 28
        // gives chapter 5 season 1. Above 31 gives null.
        return major switch
        {
            < 1 => null,
            1 => new OgFortniteSeason(1, (minor >= 8) ? "2" : "1"),
            >= 2 and <= 9 => new OgFortniteSeason(1, Num(major)),
            10 => new OgFortniteSeason(1, "X"),
            <= 18 => new OgFortniteSeason(2, Num(major - 10)),
            <= 22 => new OgFortniteSeason(3, Num(major - 18)),
            <= 26 => new OgFortniteSeason(4, Num(major - 22)),
            27 => new OgFortniteSeason(4, "OG"),
            <= 31 => new OgFortniteSeason(5, Num(major - 27)),
            _ => null,
        };
    }

    /// <summary>
    /// Invariant culture keeps the season digits the same on every Windows locale.
    /// </summary>
    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static WinPath? Under(WinPath folder, string[] parts)
    {
        try
        {
            // Each part is appended in turn, so ["a","b"] under X gives X\a\b.
            return parts.Aggregate(folder, (path, part) => path.Append(part));
        }
        catch (ArgumentException)
        {
            // A part that is no valid path name: not a folder, not a file.
            return null;
        }
    }

    // "Release-", one or two digits, a dot, one or two digits, then a boundary.
    [GeneratedRegex(@"Release-(\d{1,2}\.\d{1,2})(?:\D|$)", RegexOptions.CultureInvariant)]
    private static partial Regex ReleaseVersion();
}
