namespace GarteVia.Core.Machine;

/// <summary>
/// What NVIDIA's DRS database says about one setting for one target: whether
/// the profile was found, where the value comes from (<see cref="Location"/>),
/// the value itself, and NVIDIA's predefined value for it, if any.
///
/// <para><see cref="IsPredefinedValue"/> and <see cref="PredefinedValue"/> are
/// kept separate from <see cref="Value"/>, because a profile can carry both its
/// own value and a predefined one at once.</para>
/// </summary>
public sealed record DrsReading(
    bool ProfileFound,
    string? ProfileName,
    bool ProfileIsPredefined,
    DrsLocation Location,
    uint? Value,
    bool IsPredefinedValue,
    uint? PredefinedValue)
{
    /// <summary>True when the value is set in this profile itself (<see cref="Location"/> is <c>ThisProfile</c>).</summary>
    public bool SetHere => Location == DrsLocation.ThisProfile;
}
