using System.Collections.Immutable;
using System.Text.Json.Nodes;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// One binary registry value changed only in the bits a tweak owns:
/// <c>(current &amp; ~Mask) | (Desired &amp; Mask)</c>.
/// </summary>
public sealed record RegistryBitsChange(RegistryPath Key, string ValueName, ImmutableArray<byte> Mask, ImmutableArray<byte> Desired) : ChangeSpec
{
    /// <summary>The kind name the platform layer's connectors resolve.</summary>
    public const string KindName = "registry.bits";

    /// <inheritdoc />
    public override string Kind => KindName;

    /// <inheritdoc />
    public override string TargetKey => $"{KindName}:{Key}\\{ValueName}".ToUpperInvariant();

    /// <inheritdoc />
    public override bool IsPerUser => Key.Root is RegistryRoot.CurrentUser;

    /// <summary>Compares the byte arrays by content rather than by reference.</summary>
    public bool Equals(RegistryBitsChange? other) =>
        other is not null
        && Key.Equals(other.Key)
        && string.Equals(ValueName, other.ValueName, StringComparison.Ordinal)
        && Mask.SequenceEqual(other.Mask)
        && Desired.SequenceEqual(other.Desired);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Key, ValueName, Mask.Length);
}

/// <summary>
/// Applies and restores a registry.bits step through the reader-aware path, merging the owned bits
/// into the value already there; the original is captured as Base64.
/// </summary>
public sealed class RegistryBitsHandler : ChangeHandler<RegistryBitsChange>, IEffectfulChangeHandler
{
    /// <inheritdoc />
    public override string Kind => RegistryBitsChange.KindName;

    /// <inheritdoc />
    protected override JsonNode Capture(RegistryBitsChange spec, IMachineReader machine)
    {
        // A value that is absent or not REG_BINARY is captured as a null "bytes" entry, which
        // later reads back as no original.
        var bytes = Current(spec, machine);
        return new JsonObject
        {
            ["bytes"] = bytes is null ? null : Convert.ToBase64String(bytes),
        };
    }

    /// <inheritdoc />
    /// Matches the mask against what is there, not the whole value: the bits outside the mask
    /// belong to others.
    protected override bool IsApplied(RegistryBitsChange spec, IMachineReader machine)
    {
        // A missing or non-binary value never counts as applied, even when the mask is all zero.
        var current = Current(spec, machine);
        // Owned pads the shorter side with zero up to the mask length, so a value shorter than the
        // mask compares its missing bytes as zero.
        return current is not null && Owned(current, spec.Mask).SequenceEqual(Owned([.. spec.Desired], spec.Mask));
    }

    /// <inheritdoc />
    protected override bool MatchesOriginal(RegistryBitsChange spec, JsonNode original, IMachineReader machine)
    {
        var current = Current(spec, machine);
        // Both sides are cut to the mask the same way, so a change outside the mask by others
        // never breaks the match.
        var originalBytes = Bytes(original);
        return current is not null && originalBytes is not null && Owned(current, spec.Mask).SequenceEqual(Owned(originalBytes, spec.Mask));
    }

    /// <inheritdoc />
    /// Refuses an original that is missing or shorter than the mask.
    protected override bool CanRestoreFaithfully(RegistryBitsChange spec, JsonNode original, out string? reason)
    {
        var bytes = Bytes(original);
        // A shorter original would leave source indexing past its end in WriteOwnedBits, so
        // restore is refused up front.
        reason = bytes is not null && bytes.Length >= spec.Mask.Length ? null : Loc.T("The setting isn't present on this PC in the expected form.");
        return reason is null;
    }

    /// <inheritdoc />
    protected override void Apply(RegistryBitsChange spec, IMachineWriter writer) =>
        throw new InvalidOperationException("registry.bits needs the current bytes; use the reader-aware path.");

    /// <inheritdoc />
    protected override void Restore(RegistryBitsChange spec, JsonNode original, IMachineWriter writer) =>
        throw new InvalidOperationException("registry.bits needs the current bytes; use the reader-aware path.");

    /// <inheritdoc />
    public JsonNode ApplyWithEffects(ChangeSpec spec, IMachineReader reader, IMachineWriter writer)
    {
        // Desired must be at least as long as the overlap of mask and current value, since source
        // is indexed by the same position.
        WriteOwnedBits((RegistryBitsChange)spec, reader, writer, ((RegistryBitsChange)spec).Desired.AsSpan());
        return new JsonObject();
    }

    /// <inheritdoc />
    public void RestoreWithEffects(ChangeSpec spec, JsonNode original, IMachineReader reader, IMachineWriter writer)
    {
        // An original captured as absent cannot be merged back, so restore throws rather than
        // writing anything.
        var bytes = Bytes(original) ?? throw new InvalidOperationException(Loc.T("No original bytes were captured."));
        WriteOwnedBits((RegistryBitsChange)spec, reader, writer, bytes);
    }

    /// <summary>
    /// The reader-aware write: the current value with the spec's owned bits replaced by those of
    /// <paramref name="source"/> and everything else kept.
    /// </summary>
    public static void WriteOwnedBits(RegistryBitsChange spec, IMachineReader reader, IMachineWriter writer, ReadOnlySpan<byte> source)
    {
        // The merge needs the bytes already there; with none to keep, nothing is written and the
        // call throws.
        var current = Current(spec, reader)
            ?? throw new InvalidOperationException(Loc.T($"{spec.Key}\\{spec.ValueName} is missing."));
        // The copy keeps the value's own length: bytes past the mask stay untouched and mask bytes
        // past the value are dropped, so the value never grows.
        var merged = current.ToArray();
        for (var i = 0; i < spec.Mask.Length && i < merged.Length; i++)
        {
            // Example: current 0x9E, mask 0x0C, source 0x00 gives (0x9E & 0xF3) | 0x00 = 0x92,
            // only bits 2 and 3 cleared.
            merged[i] = (byte)((merged[i] & ~spec.Mask[i]) | (source[i] & spec.Mask[i]));
        }
        // The merged value is always written back as REG_BINARY.
        writer.Registry.SetValue(spec.Key, spec.ValueName, new RegistryValue.Bin([.. merged]));
    }

    /// <inheritdoc />
    protected override JsonNode Serialize(RegistryBitsChange spec) => new JsonObject
    {
        ["key"] = spec.Key.ToString(),
        ["valueName"] = spec.ValueName,
        ["mask"] = Convert.ToHexString(spec.Mask.AsSpan()),
        ["desired"] = Convert.ToHexString(spec.Desired.AsSpan()),
    };

    /// <inheritdoc />
    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        // Mask and desired are stored as hex text; FromHexString throws on odd length or non-hex
        // characters.
        ArgumentNullException.ThrowIfNull(json);
        return new RegistryBitsChange(
            RegistryPath.Parse(json["key"]!.GetValue<string>(), RegistryViewKind.Native64),
            json["valueName"]!.GetValue<string>(),
            [.. Convert.FromHexString(json["mask"]!.GetValue<string>())],
            [.. Convert.FromHexString(json["desired"]!.GetValue<string>())]);
    }

    /// <inheritdoc />
    protected override string DescribeTarget(RegistryBitsChange spec) => Loc.T($"{spec.Key}\\{spec.ValueName} (only the visual-effect bits)");

    /// <inheritdoc />
    protected override string DescribeDesired(RegistryBitsChange spec) => Loc.T($"effects off: {Convert.ToHexString(Owned(spec.Desired, spec.Mask))}");

    /// <inheritdoc />
    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        var bytes = Bytes(original);
        return bytes is null ? Loc.T("(not present)") : Convert.ToHexString(bytes);
    }

    /// <summary>
    /// The captured blob's bytes, or null where the value was absent.
    /// </summary>
    internal static byte[]? Bytes(JsonNode original) =>
        original["bytes"]?.GetValue<string>() is { } text ? Convert.FromBase64String(text) : null;

    /// <summary>
    /// Any type other than REG_BINARY reads as null, the same as an absent value.
    /// </summary>
    private static byte[]? Current(RegistryBitsChange spec, IMachineReader machine) =>
        machine.Registry.Read(spec.Key, spec.ValueName).Value is RegistryValue.Bin bin ? bin.Bytes.AsSpan().ToArray() : null;

    /// <summary>
    /// The result always has the mask's length, whatever the length of the bytes given.
    /// </summary>
    private static byte[] Owned(IReadOnlyList<byte> bytes, ImmutableArray<byte> mask) =>
        [.. mask.Select((m, i) => (byte)((i < bytes.Count ? bytes[i] : 0) & m))];
}
