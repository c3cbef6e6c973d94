namespace GarteVia.Core.Machine;

/// <summary>
/// An NDIS <c>*Keyword</c> advanced property and the values it will take.
///
/// <para><see cref="ValidRegistryValues"/> and <see cref="ValidDisplayValues"/>
/// are index-aligned: position N in one is position N in the other.</para>
/// </summary>
public sealed record AdvancedProperty(
    string Keyword,
    string RegistryValue,
    string DisplayValue,
    string DefaultRegistryValue,
    IReadOnlyList<string> ValidRegistryValues)
{
    /// <summary>
    /// The display names of the valid values, index-aligned with
    /// <see cref="ValidRegistryValues"/>. Empty unless set.
    /// </summary>
    public IReadOnlyList<string> ValidDisplayValues { get; init; } = [];

    /// <summary>
    /// The registry value at the same index as the display value matching
    /// <paramref name="display"/> (trimmed, case-insensitive), or
    /// <see langword="null"/> if there is none.
    /// </summary>
    public string? RegistryValueNamed(string display)
    {
        // Stops at the shorter list, so a display name with no registry value at its index is
        // never matched and no index runs past either list.
        for (var i = 0; i < Math.Min(ValidDisplayValues.Count, ValidRegistryValues.Count); i++)
        {
            // Only the stored display value is trimmed; a caller passing padded text will not
            // match.
            if (string.Equals(ValidDisplayValues[i].Trim(), display, StringComparison.OrdinalIgnoreCase))
            {
                return ValidRegistryValues[i];
            }
        }

        // Also reached when the display list is empty, which is its default.
        return null;
    }
}
