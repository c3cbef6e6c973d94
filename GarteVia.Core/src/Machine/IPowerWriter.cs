namespace GarteVia.Core.Machine;

/// <summary>Changes power schemes, the active one, and the global hibernation flag.</summary>
public interface IPowerWriter
{
    /// <summary>
    /// A null AC or DC value leaves that side unchanged, so one side can be written alone.
    /// </summary>
    void WriteIndex(Guid scheme, Guid subgroup, Guid setting, uint? ac, uint? dc);
    /// <summary>
    /// The scheme must already exist, so a duplicate must be made before it is made active.
    /// </summary>
    void SetActiveScheme(Guid scheme);
    /// <returns>The new scheme's id.</returns>
    Guid DuplicateScheme(Guid source);
    /// <summary>
    /// Call only when CanRestoreDefaultScheme returned true for that scheme.
    /// </summary>
    void RestoreDefaultScheme(Guid scheme);
    /// <summary>
    /// Both the name and the description are written together.
    /// </summary>
    void WriteNames(Guid scheme, string name, string description);
    /// <summary>
    /// Another scheme should be made active first, since Windows will not delete the active one.
    /// </summary>
    void DeleteScheme(Guid scheme);
    /// <summary>Hibernation is a separate PC-wide flag, not a scheme setting.</summary>
    void SetHibernation(bool enabled);
}
