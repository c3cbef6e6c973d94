using System.Text.RegularExpressions;
using GarteVia.Core.Engine;
using GarteVia.Core.Changes;
using GarteVia.Core.Abstractions;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Outbound traffic prioritisation (DSCP 46, Expedited Forwarding) for game programs: one Group
/// Policy QoS policy per program, named <c>Combo's Tweaks &lt;program file name&gt;</c>. Programs are
/// executable names or full drive-rooted executable paths, joined by '|' in the option value.
/// </summary>
public sealed partial class GameQosTweak : DeclarativeTweak
{
    /// <summary>
    /// Each program gets its own subkey under this key, named KeyPrefix followed by the program's
    /// file name.
    /// </summary>
    public const string PoliciesKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\QoS";
    /// <summary>
    /// The trailing space separates the prefix from the file name. DeclaredTargets matches subkeys
    /// by this prefix, so changing it would leave policies written under the old name undeclared.
    /// </summary>
    public const string KeyPrefix = "Combo's Tweaks ";
    /// <summary>
    /// The "Do not use NLA" value here is shared by every program's policy set, so it is written
    /// once per program but deduplicated in Describe.
    /// </summary>
    public const string NlaKey = @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\QoS";

    // Every value under this tweak's policy keys, plus the shared NLA setting.
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
    [
        new($"registry.value:{PoliciesKey}\\{KeyPrefix}*\\*".ToUpperInvariant()),
        TargetPattern.For(new RegistryValueChange(RegistryPath.Parse(NlaKey, RegistryViewKind.Native64), "Do not use NLA", new RegistryValue.Str("1"))),
    ];

    /// <summary>
    /// The option is free text, so Values is empty and validity rests on Programs. A single bad
    /// entry makes Programs return nothing, which fails the whole option.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        Label: "Game program",
        Values: [],
        FreeForm: true,
        IsValid: static o => Programs(o).Count > 0,
        Hint: "Use the game's program file name, for example FortniteClient-Win64-Shipping.exe.");

    public override TweakChoice Choice => ChoiceDefinition;

    /// <summary>True when <paramref name="name"/> is a valid executable file name.</summary>
    public static bool IsExe(string? name) => name is not null && ExeName().IsMatch(name);

    /// <summary>
    /// True when <paramref name="path"/> is a drive-rooted executable path of at most 260 characters,
    /// without "." or ".." components, whose file name is a valid executable name.
    /// </summary>
    public static bool IsExePath(string? path)
        => path is not null && path.Length <= 260 && ExePath().IsMatch(path)
            && path.Split('\\').Skip(1).All(static part => part is not ("." or "..")) && IsExe(FileName(path));

    /// <summary>True when <paramref name="item"/> is an executable name or an executable path.</summary>
    public static bool IsProgram(string? item) => IsExe(item) || IsExePath(item);

    /// <summary>
    /// <paramref name="option"/>'s game programs ('|'-separated, duplicates removed), or none when any
    /// entry is not a valid executable name or path.
    /// </summary>
    public static IReadOnlyList<string> Programs(string? option)
    {
        // Null, empty or all-whitespace options yield no programs.
        if (string.IsNullOrWhiteSpace(option))
            return [];
        // Entries are trimmed and empty ones dropped, so "a.exe| |b.exe " gives two entries.
        var items = option.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Validation is all-or-nothing: one invalid entry rejects the whole list rather than
        // applying part of it.
        if (items.Length == 0 || !items.All(IsProgram))
            return [];
        // Duplicates are compared case-insensitively, so "Game.exe|game.EXE" keeps only the first
        // spelling.
        return [.. items.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>The file name of <paramref name="program"/>: everything after the final '\'.</summary>
    public static string FileName(string program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // When there is no '\', LastIndexOf returns -1, so the slice starts at 0 and the whole
        // string is the file name. For example, "C:\G\x.exe" gives "x.exe".
        return program[(program.LastIndexOf('\\') + 1)..];
    }

    /// <summary>The target prefix every value of <paramref name="program"/>'s policy key lives under.</summary>
    public static string TargetPrefix(string program)
    {
        // Element 0 is always a value under the program's policy key, so its parent path with a
        // trailing '\' gives the prefix.
        var key = Changes(program)[0].TargetKey;
        return key[..(key.LastIndexOf('\\') + 1)];
    }

    /// <summary>
    /// Two programs with the same file name, such as a bare name and a full path, map to the same
    /// key. DistinctBy on TargetKey keeps the first program's values and removes the repeated NLA
    /// entry.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        [.. Programs(context.Option).SelectMany(Changes).DistinctBy(static c => c.TargetKey)];

    /// <summary>The QoS policy values for <paramref name="program"/>, plus the shared NLA setting.</summary>
    public static IReadOnlyList<RegistryValueChange> Changes(string program)
    {
        // The key uses only the file name, while "Application Name" below holds the program
        // exactly as given, whether a name or a full path.
        var key = RegistryPath.Parse(PoliciesKey + "\\" + KeyPrefix + FileName(program), RegistryViewKind.Native64);

        RegistryValueChange Str(string name, string value) => new(key, name, new RegistryValue.Str(value));

        return
        [
            Str("Version", "1.0"),
            Str("Application Name", program),
            Str("Protocol", "*"),
            Str("Local Port", "*"),
            Str("Local IP", "*"),
            Str("Local IP Prefix Length", "*"),
            Str("Remote Port", "*"),
            Str("Remote IP", "*"),
            Str("Remote IP Prefix Length", "*"),
            Str("DSCP Value", "46"),
            Str("Throttle Rate", "-1"),
            new RegistryValueChange(RegistryPath.Parse(NlaKey, RegistryViewKind.Native64), "Do not use NLA", new RegistryValue.Str("1")),
        ];
    }

    /// <summary>
    /// Up to 100 characters may follow the first, plus ".exe", so a name can be at most 105
    /// characters and must start with a letter or digit.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 ._()\-]{0,100}\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExeName();

    // A drive root, up to 24 folders, and a final file name, none holding characters Windows forbids.
    [GeneratedRegex(@"^[A-Za-z]:\\(?:[^<>:""/\\|?*\x00-\x1F]{1,120}\\){0,24}[^<>:""/\\|?*\x00-\x1F]{1,104}$", RegexOptions.CultureInvariant)]
    private static partial Regex ExePath();
}
