/*
 * Describes one key in a game's settings file and handles it. The spec record carries the file,
 * section, key, desired value and codec, plus the game's process names and name. The handler's
 * snapshot records whether the file and key exist, the first raw value and how many times the key
 * occurs. Checks parse the file with IniDocument and compare through IniCodecs.Same, not plain
 * string equality. Apply and Restore throw. Writing goes only through the static Write, which
 * needs both a reader and a writer.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// One key in one game settings file.
/// </summary>
public sealed record IniKeyChange(
    WinPath File,
    string Section,
    string Key,
    string Value,
    IniCodec Codec,
    IReadOnlyList<string> ProcessNames,
    string GameName,
    bool MayCreate = false) : ChangeSpec
{
    public const string KindName = "ini.key";

    public override string Kind => KindName;
    /// <summary>
    /// Upper-casing makes file, section and key that differ only in case share one target. The
    /// value is left out, so two specs setting different values on the same key share a target.
    /// </summary>
    public override string TargetKey => $"{KindName}:{File.Value}|{Section}|{Key}".ToUpperInvariant();
    public override bool IsPerUser => true;

    /// <summary>
    /// A record's generated equality would compare ProcessNames by reference, so the list is
    /// compared element by element instead. The same names in a different order are unequal.
    /// </summary>
    public bool Equals(IniKeyChange? other)
        => other is not null
           && File.Equals(other.File)
           && Section == other.Section
           && Key == other.Key
           && Value == other.Value
           && Codec == other.Codec
           && MayCreate == other.MayCreate
           && GameName == other.GameName
           && ProcessNames.SequenceEqual(other.ProcessNames);

    /// <summary>
    /// Only fields that Equals also compares are hashed, so equal specs always get equal hash
    /// codes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(File, Section, Key, Value);
}

public sealed class IniKeyHandler : ChangeHandler<IniKeyChange>
{
    public override string Kind => IniKeyChange.KindName;

    protected override JsonNode Capture(IniKeyChange spec, IMachineReader machine)
    {
        var bytes = machine.GameFiles.ReadAllBytes(spec.File);
        // A null read means the file is missing, giving no matches. GetAll returns every value of
        // the key in the section, so duplicates can be counted.
        var found = bytes is null ? [] : IniDocument.Parse(bytes).GetAll(spec.Section, spec.Key);
        return new JsonObject
        {
            ["fileExists"] = bytes is not null,
            ["keyExists"] = found.Count > 0,
            // The value as it was on disk, so unchanged bytes are recognised as unchanged.
            ["value"] = found.Count > 0 ? found[0] : null,
            ["occurrences"] = found.Count,
        };
    }

    protected override bool CanRestoreFaithfully(IniKeyChange spec, JsonNode original, out string? reason)
    {
        // The first failing check wins. A missing file is refused before duplicates are checked.
        // An absent key passes only when MayCreate is set.
        if (!original["fileExists"]!.GetValue<bool>())
            reason = Loc.T($"{spec.GameName}'s settings file wasn't found. Launch {spec.GameName} once, close it, then try again.");
        else if (original["occurrences"]!.GetValue<int>() > 1)
            reason = Loc.T($"\"{spec.Key}\" appears more than once in {spec.GameName}'s settings file, so it isn't changed.");
        else if (!original["keyExists"]!.GetValue<bool>() && !spec.MayCreate)
            reason = Loc.T($"\"{spec.Key}\" isn't in {spec.GameName}'s settings file (launch the game once to create it).");
        else
            reason = null;
        return reason is null;
    }

    protected override bool IsApplied(IniKeyChange spec, IMachineReader machine)
    {
        var found = Current(spec, machine);
        // A missing file or key gives null and so counts as not applied.
        return found is not null && IniCodecs.Same(spec.Codec, found, spec.Value);
    }

    protected override bool MatchesOriginal(IniKeyChange spec, JsonNode original, IMachineReader machine)
    {
        var found = Current(spec, machine);
        // If the key existed, the current value is compared with the captured raw value through
        // the codec. If it did not exist, it matches only while Current is still null, which is
        // also true when the file is gone.
        return original["keyExists"]!.GetValue<bool>()
            ? IniCodecs.Same(spec.Codec, found, original["value"]!.GetValue<string>())
            : found is null;
    }

    // A settings key can't be written without reading. These are the engine's job; this handler
    // is stateless and has no access to where the bytes live.
    protected override void Apply(IniKeyChange spec, IMachineWriter writer)
        => throw new InvalidOperationException("ini.key needs the reader; the engine calls the effectful path.");

    protected override void Restore(IniKeyChange spec, JsonNode original, IMachineWriter writer)
        => throw new InvalidOperationException("ini.key needs the reader; the engine calls the effectful path.");

    /// <summary>
    /// A null value removes the key, and any other value sets it. The running-process check comes
    /// before any read, and a missing file throws instead of creating one. The whole document is
    /// re-serialized and written atomically.
    /// </summary>
    internal static void Write(IniKeyChange spec, IMachineReader reader, IMachineWriter writer, string? value)
    {
        if (reader.GameFiles.AnyProcessRunning(spec.ProcessNames))
            throw new InvalidOperationException(Loc.T($"{spec.GameName} is running. Close it, then try again."));

        var bytes = reader.GameFiles.ReadAllBytes(spec.File)
                    ?? throw new InvalidOperationException(Loc.T($"{spec.GameName}'s settings file is missing."));
        var document = IniDocument.Parse(bytes);

        if (value is null) document.Remove(spec.Section, spec.Key);
        else document.Set(spec.Section, spec.Key, value);

        writer.GameFiles.WriteAllBytesAtomic(spec.File, document.ToBytes());
    }

    private static string? Current(IniKeyChange spec, IMachineReader machine)
    {
        var bytes = machine.GameFiles.ReadAllBytes(spec.File);
        return bytes is null ? null : IniDocument.Parse(bytes).Get(spec.Section, spec.Key);
    }

    protected override JsonNode Serialize(IniKeyChange spec) => new JsonObject
    {
        ["file"] = spec.File.Value,
        ["section"] = spec.Section,
        ["key"] = spec.Key,
        ["value"] = spec.Value,
        ["codec"] = spec.Codec.ToString(),
        ["processes"] = new JsonArray(spec.ProcessNames.Select(p => (JsonNode)p).ToArray()),
        ["game"] = spec.GameName,
        ["mayCreate"] = spec.MayCreate,
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        var file = WinPath.Parse(json["file"]!.GetValue<string>());
        var section = json["section"]!.GetValue<string>();
        var key = json["key"]!.GetValue<string>();
        var value = json["value"]!.GetValue<string>();
        var codec = Enum.Parse<IniCodec>(json["codec"]!.GetValue<string>());
        IReadOnlyList<string> processes = [.. json["processes"]!.AsArray()
            .Select(p => p!.GetValue<string>())];
        var game = json["game"]!.GetValue<string>();
        // Only mayCreate is optional and defaults to false; every other field must be present.
        var mayCreate = json["mayCreate"]?.GetValue<bool>() ?? false;
        return new IniKeyChange(file, section, key, value, codec, processes, game, mayCreate);
    }

    protected override string DescribeTarget(IniKeyChange spec)
        => Loc.T($"{spec.GameName} setting [{spec.Section}] {spec.Key}");
    protected override string DescribeDesired(IniKeyChange spec) => spec.Value;

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // A missing keyExists flag is shown as not set.
        return (original["keyExists"]?.GetValue<bool>() ?? false)
            ? original["value"]!.GetValue<string>()
            : Loc.T("(not set)");
    }
}
