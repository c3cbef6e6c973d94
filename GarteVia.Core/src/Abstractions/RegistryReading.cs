namespace GarteVia.Core.Abstractions;

/// <summary>
/// The intrinsic "is this configured?" answer for one registry cell. The
/// value half is null when absent or its data shape could not be represented;
/// <see cref="IsPresent"/> is derived so the two never disagree.
/// </summary>
public sealed record RegistryReading(bool KeyExists, RegistryValue? Value)
{
    /// <summary>The subkey itself does not exist (a normal state, not an
    /// error).</summary>
    public static RegistryReading KeyMissing { get; } = new(false, null);

    /// <summary>The key exists but the value name is absent.</summary>
    public static RegistryReading ValueMissing { get; } = new(true, null);

    /// <summary>True exactly when <see cref="Value"/> is non-null.</summary>
    public bool IsPresent => Value is not null;

    /// <inheritdoc />
    public override string ToString() => KeyExists ? Value?.ToString() ?? "(not set)" : "(key does not exist)";
}
