using System.Collections.Immutable;

namespace GarteVia.Core.Abstractions;

/// <summary>
/// The data half of a registry value cell: its <see cref="RegistryKind"/> tag
/// plus the carrier matching that kind. Each variant always pairs its kind
/// with a carrier of the matching shape — there is no "raw type + payload"
/// pair a caller can get wrong.
///
/// DWord renders as decimal plus uppercase hex, QWord as decimal, both with
/// <c>string.Create(CultureInfo.InvariantCulture, $"…")</c> so the current
/// culture never affects the output.
/// </summary>
public abstract record RegistryValue(RegistryKind Kind)
{
    /// <summary>A 32-bit unsigned integer (REG_DWORD).</summary>
    public sealed record DWord(uint Value) : RegistryValue(RegistryKind.DWord)
    {
        /// <inheritdoc />
        public override string ToString() =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{Value} (0x{Value:X}) REG_DWORD");
    }

    /// <summary>A 64-bit unsigned integer (REG_QWORD).</summary>
    public sealed record QWord(ulong Value) : RegistryValue(RegistryKind.QWord)
    {
        /// <inheritdoc />
        public override string ToString() =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{Value} REG_QWORD");
    }

    /// <summary>A string (REG_SZ).</summary>
    public sealed record Str(string Value) : RegistryValue(RegistryKind.String)
    {
        /// <inheritdoc />
        public override string ToString() => $"\"{Value}\" REG_SZ";
    }

    /// <summary>A string with environment references (REG_EXPAND_SZ).</summary>
    public sealed record ExpandStr(string Value)
        : RegistryValue(RegistryKind.ExpandString)
    {
        /// <inheritdoc />
        public override string ToString() => $"\"{Value}\" REG_EXPAND_SZ";
    }

    /// <summary>A list of strings (REG_MULTI_SZ).</summary>
    public sealed record MultiStr(ImmutableArray<string> Values)
        : RegistryValue(RegistryKind.MultiString)
    {
        /// <summary>Structural equality: a default record's generated
        /// <see cref="System.Collections.Immutable.ImmutableArray{T}"/>
        /// equality is reference equality, so the elements are compared
        /// instead.</summary>
        public bool Equals(MultiStr? other) =>
            other is not null && Values.SequenceEqual(other.Values, StringComparer.Ordinal);

        /// <summary>Hash consistent with the order-sensitive element
        /// equality <see cref="Equals"/> uses.</summary>
        public override int GetHashCode() =>
            Values.Aggregate(17, static (h, s) => HashCode.Combine(h, StringComparer.Ordinal.GetHashCode(s)));

        /// <inheritdoc />
        public override string ToString() =>
            $"[{string.Join(", ", Values.Select(v => $"\"{v}\""))}] REG_MULTI_SZ";
    }

    /// <summary>Raw bytes (REG_BINARY).</summary>
    public sealed record Bin(ImmutableArray<byte> Bytes) : RegistryValue(RegistryKind.Binary)
    {
        /// <summary>Structural equality: a default record's generated
        /// <see cref="System.Collections.Immutable.ImmutableArray{T}"/>
        /// equality is reference equality, so the elements are compared
        /// instead.</summary>
        public bool Equals(Bin? other) =>
            other is not null && Bytes.SequenceEqual(other.Bytes);

        /// <summary>Hash consistent with the order-sensitive element
        /// equality <see cref="Equals"/> uses.</summary>
        public override int GetHashCode() =>
            Bytes.Aggregate(17, static (h, b) => HashCode.Combine(h, b));

        /// <inheritdoc />
        public override string ToString() =>
            Convert.ToHexString(Bytes.AsSpan()) + " REG_BINARY";
    }

    /// <summary>An unrecognized raw type, preserved losslessly for
    /// diagnosis.</summary>
    public sealed record Other(int RawType, ImmutableArray<byte> Bytes)
        : RegistryValue(RegistryKind.Other)
    {
        /// <summary>Structural equality: a default record's generated
        /// <see cref="System.Collections.Immutable.ImmutableArray{T}"/>
        /// equality is reference equality, so the elements are compared
        /// instead.</summary>
        public bool Equals(Other? other) =>
            other is not null && RawType == other.RawType && Bytes.SequenceEqual(other.Bytes);

        /// <summary>Hash consistent with the order-sensitive element
        /// equality <see cref="Equals"/> uses.</summary>
        public override int GetHashCode() =>
            HashCode.Combine(RawType, Bytes.Aggregate(17, static (h, b) => HashCode.Combine(h, b)));

        /// <inheritdoc />
        public override string ToString() =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{Convert.ToHexString(Bytes.AsSpan())} (type {RawType})");
    }
}
