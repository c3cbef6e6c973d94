namespace GarteVia.Core.Machine;

/// <summary>Reads power schemes, the active one, and the global hibernation flag. Never writes.</summary>
public interface IPowerReader
{
    /// <summary>
    /// The scheme in force now, which a reset must put back.
    /// </summary>
    Guid GetActiveScheme();
    /// <summary>
    /// Every scheme on the machine, including ones this app duplicated.
    /// </summary>
    IReadOnlyList<PowerSchemeInfo> ListSchemes();
    /// <summary>The AC and DC values of one setting, or null if it cannot be read.</summary>
    (uint Ac, uint Dc)? ReadIndex(Guid scheme, Guid subgroup, Guid setting);
    /// <summary>Returns the text Windows stores; null for a plan without one.</summary>
    string? ReadDescription(Guid scheme);
    /// <summary>
    /// False for schemes with no Windows default, such as a copy, so RestoreDefaultScheme must not
    /// be offered for them.
    /// </summary>
    bool CanRestoreDefaultScheme(Guid scheme);
    /// <summary>Null when it cannot be read, so a failed read is never reported as "off".</summary>
    bool? ReadHibernation();
}
