using System.Globalization;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The Fortnite looks pointed at any other game's program: the option names
/// "look@program" pairs, and each pair writes the same settings as
/// FortnitePotatoGraphicsTweak into that program's driver profile.
/// </summary>
public sealed class GamePotatoGraphicsTweak : DeclarativeTweak
{
    /// <summary>The programs refused as targets: the Fortnite client, which has its own
    /// tweak, and the Java launchers.</summary>
    private static readonly HashSet<string> Refused =
        new(StringComparer.OrdinalIgnoreCase)
        {
            FortnitePotatoGraphicsTweak.Program, "javaw.exe", "java.exe",
        };

    /// <summary>
    /// The choice: each game carries its own look and program (see Parse).
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        "Games",
        [],
        true,
        o => Parse(o).Count > 0,
        "Use the look and the game's program, for example potato@RocketLeague.exe.");

    /// <summary>The Java launchers, refused also when given as a path.</summary>
    private static readonly HashSet<string> Java =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "javaw.exe", "java.exe",
        };

    /// <summary>True when the driver may target this program: a bare exe name that isn't
    /// refused, or an exe path that isn't a Java launcher.</summary>
    public static bool CanUse(string program) =>
        !GameQosTweak.IsExe(program) ? GameQosTweak.IsExePath(program) && !Java.Contains(DrsTarget.FileNameOf(program)) : !Refused.Contains(program);

    /// <summary>The written target: a path gets its own profile, a bare exe name its usual one.</summary>
    public static DrsTarget TargetFor(string program) =>
        new(program) { OwnProfile = GameQosTweak.IsExePath(program) };

    /// <summary>Splits an option into its "look@program" pairs; empty on anything that isn't
    /// exactly that shape, or names a look or a program this driver can't write.</summary>
    public static IReadOnlyList<(string Look, string Program)> Parse(string? option)
    {
        // Null, empty or blank options give no pairs, which the choice's validator then rejects.
        if (string.IsNullOrWhiteSpace(option))
        {
            return Array.Empty<(string, string)>();
        }

        var pairs = new List<(string Look, string Program)>();
        // Pairs are separated by '|'; blank parts are dropped and spaces are trimmed.
        foreach (var part in option.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The first '@' divides look from program, so a program containing '@' keeps it.
            var at = part.IndexOf('@', StringComparison.Ordinal);
            // An '@' at index 0 means an empty look. One bad pair rejects the whole option, not
            // just that part.
            if (at <= 0 || FortnitePotatoGraphicsTweak.SettingsFor(part[..at]) is null || !CanUse(part[(at + 1)..]))
            {
                return Array.Empty<(string, string)>();
            }

            pairs.Add((part[..at], part[(at + 1)..]));
        }

        // One entry per program: a duplicated program keeps its first entry.
        return [.. pairs.DistinctBy(p => p.Program, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Encodes one look and its programs back into the exact shape Parse reads;
    /// the page builds its option through this rather than retyping the separators.</summary>
    public static string OptionFor(string look, IEnumerable<string> programs) =>
        string.Join('|', programs.Select(p => $"{look}@{p}"));

    /// <summary>The upper-cased target prefix of one program's driver profile.</summary>
    public static string TargetPrefix(string program) =>
        ("nvidia.drs:PROGRAM/" + program + "/").ToUpperInvariant();

    /// <summary>The lowercased programs named in the given program targets of the driver store.</summary>
    public static IReadOnlyList<string> Programs(IEnumerable<string> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Built the same way as TargetPrefix so the prefix here matches it.
        var prefix = "nvidia.drs:PROGRAM/".ToUpperInvariant();
        // Requires a '/' after the program, so "PROGRAM/GAME.EXE/0X..." yields "game.exe". The
        // last '/' is used, so a program path keeps its own slashes.
        return [.. targets.Where(t =>
                t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                t.LastIndexOf('/') > prefix.Length)
            .Select(t => t[prefix.Length..t.LastIndexOf('/')].ToLowerInvariant()).Distinct(
                StringComparer.Ordinal)];
    }

    public override TweakChoice? Choice => ChoiceDefinition;

    /// <summary>One declared target per setting the looks write, on any program.</summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. FortnitePotatoGraphicsTweak.PotatoSettings.Select(
            s => new TargetPattern(
                    string.Create(
                            CultureInfo.InvariantCulture,
                            $"nvidia.drs:PROGRAM/**/0x{s.Id:X8}")
                        .ToUpperInvariant())),
        ];

    /// <summary>
    /// The '!' holds because Parse accepts only looks SettingsFor knows.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. Parse(context.Option).SelectMany(p =>
            FortnitePotatoGraphicsTweak.SettingsFor(p.Look)!.Select(s =>
                (ChangeSpec)new NvidiaDrsChange(TargetFor(p.Program), s.Id, s.Value, s.Name)))];
}
