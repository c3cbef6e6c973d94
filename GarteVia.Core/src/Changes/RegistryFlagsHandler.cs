using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// A registry.flags step: the value, the bits it owns and the bits it wants there.
/// </summary>
public sealed record RegistryFlagsChange(RegistryPath Key, string ValueName, uint Mask, uint Desired) : ChangeSpec
{
    /// <summary>The kind name the platform layer's connectors resolve.</summary>
    public const string KindName = "registry.flags";

    /// <inheritdoc />
    public override string Kind => KindName;

    /// <inheritdoc />
    public override string TargetKey => string.Create(CultureInfo.InvariantCulture,
        $"{KindName}:{Key}\\{ValueName}|0x{Mask:X8}").ToUpperInvariant();

    /// <inheritdoc />
    public override bool IsPerUser => Key.Root is RegistryRoot.CurrentUser;

    /// <summary>
    /// The number a registry value reads as: REG_DWORD directly, REG_SZ by parsing. Null where the
    /// value is absent or nothing numeric reads from it.
    /// </summary>
    public static uint? Number(RegistryValue value) => value switch
    {
        RegistryValue.Str s when uint.TryParse(s.Value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) => parsed,
        RegistryValue.DWord number => number.Value,
        _ => null,
    };
}

/// <summary>
/// One DWORD registry value changed only in the bits a connector owns, every other bit carried
/// over — the DWORD counterpart of <see cref="RegistryBitsHandler"/>.
/// </summary>
public sealed class RegistryFlagsHandler : ChangeHandler<RegistryFlagsChange>, IEffectfulChangeHandler
{
    /// <inheritdoc />
    public override string Kind => RegistryFlagsChange.KindName;

    /// <inheritdoc />
    public JsonNode ApplyWithEffects(ChangeSpec spec, IMachineReader reader, IMachineWriter writer)
    {
        // Apply keeps no effects of its own; the original comes from Capture.
        var change = (RegistryFlagsChange)spec;
        WriteOwnedBits(change, reader, writer, change.Desired);
        return new JsonObject();
    }

    /// <inheritdoc />
    public void RestoreWithEffects(ChangeSpec spec, JsonNode original, IMachineReader reader, IMachineWriter writer)
    {
        // A null or absent "flags" entry means there was no number to go back to, so restore
        // throws instead of creating the value.
        var flags = Flags(original) ?? throw new InvalidOperationException(Loc.T("The setting isn't present on this PC in the expected form."));
        WriteOwnedBits((RegistryFlagsChange)spec, reader, writer, flags);
    }

    /// <inheritdoc />
    protected override JsonNode Capture(RegistryFlagsChange spec, IMachineReader machine) => new JsonObject
    {
        ["flags"] = Current(spec, machine),
    };

    /// <inheritdoc />
    protected override bool CanRestoreFaithfully(RegistryFlagsChange spec, JsonNode original, out string? reason)
    {
        // Only a missing number is refused; any captured uint can be merged, since the mask picks
        // the bits either way.
        reason = Flags(original) is null ? Loc.T("The setting isn't present on this PC in the expected form.") : null;
        return reason is null;
    }

    /// <inheritdoc />
    /// Only the owned bits settle it.
    protected override bool IsApplied(RegistryFlagsChange spec, IMachineReader machine) =>
        Current(spec, machine) is { } flags && (flags & spec.Mask) == (spec.Desired & spec.Mask);

    /// <inheritdoc />
    /// Undo matches what is there in the owned bits, not the whole value.
    protected override bool MatchesOriginal(RegistryFlagsChange spec, JsonNode original, IMachineReader machine) =>
        Current(spec, machine) is { } flags
        && Flags(original) is { } saved
        && (flags & spec.Mask) == (saved & spec.Mask);

    /// <inheritdoc />
    protected override void Apply(RegistryFlagsChange spec, IMachineWriter writer) =>
        throw new InvalidOperationException("registry.flags needs the current number; use the reader-aware path.");

    /// <inheritdoc />
    protected override void Restore(RegistryFlagsChange spec, JsonNode original, IMachineWriter writer) =>
        throw new InvalidOperationException("registry.flags needs the current number; use the reader-aware path.");

    /// <summary>
    /// The reader-aware write the way <see cref="RegistryBitsHandler.WriteOwnedBits"/> does it: only
    /// the owned bits of the current number are replaced, the rest carried over. A value that isn't
    /// a DWORD is written back as a string.
    /// </summary>
    public static void WriteOwnedBits(RegistryFlagsChange spec, IMachineReader reader, IMachineWriter writer, uint source)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(writer);
        // The raw value is kept alongside the number so the write can return it in the same
        // registry type.
        var current = reader.Registry.Read(spec.Key, spec.ValueName).Value;
        // Absent values and strings that do not parse as a plain unsigned decimal both fail here;
        // nothing is created.
        var number = RegistryFlagsChange.Number(current) ?? throw new InvalidOperationException(Loc.T($"{spec.Key}\\{spec.ValueName} is missing."));
        // Example: number 0x00000013, mask 0x00000002, source 0 gives 0x11; every bit outside the
        // mask is carried over.
        var merged = (number & ~spec.Mask) | (source & spec.Mask);
        // A REG_SZ source is written back as invariant decimal text, so readers expecting a string
        // keep one; any leading or trailing whitespace it held is lost.
        writer.Registry.SetValue(spec.Key, spec.ValueName,
            current is RegistryValue.DWord
                ? new RegistryValue.DWord(merged)
                : new RegistryValue.Str(merged.ToString(CultureInfo.InvariantCulture)));
    }

    /// <inheritdoc />
    protected override JsonNode Serialize(RegistryFlagsChange spec) => new JsonObject
    {
        ["key"] = spec.Key.ToString(),
        ["valueName"] = spec.ValueName,
        ["mask"] = spec.Mask,
        ["desired"] = spec.Desired,
    };

    /// <inheritdoc />
    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        // Mask and desired are stored as JSON numbers and must fit a uint, or GetValue throws.
        ArgumentNullException.ThrowIfNull(json);
        return new RegistryFlagsChange(
            RegistryPath.Parse(json["key"]!.GetValue<string>(), RegistryViewKind.Native64),
            json["valueName"]!.GetValue<string>(),
            json["mask"]!.GetValue<uint>(),
            json["desired"]!.GetValue<uint>());
    }

    /// <inheritdoc />
    protected override string DescribeTarget(RegistryFlagsChange spec) => string.Create(CultureInfo.InvariantCulture,
        $"{spec.Key}\\{spec.ValueName} & 0x{spec.Mask:X}");

    /// <inheritdoc />
    protected override string DescribeDesired(RegistryFlagsChange spec) => string.Create(CultureInfo.InvariantCulture,
        $"0x{spec.Desired & spec.Mask:X}");

    /// <inheritdoc />
    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        return Flags(original) is { } flags ? flags.ToString(CultureInfo.InvariantCulture) : Loc.T("(not present)");
    }

    /// <summary>
    /// The entry holds null when Capture found no number, which reads back as absent here.
    /// </summary>
    internal static uint? Flags(JsonNode original) => original["flags"]?.GetValue<uint>();

    // A REG_SZ value holding the number reads as one, the same dual-form the write path honors.
    private static uint? Current(RegistryFlagsChange spec, IMachineReader machine) =>
        RegistryFlagsChange.Number(machine.Registry.Read(spec.Key, spec.ValueName).Value);
}
