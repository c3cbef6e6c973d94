namespace GarteVia.Core.Profiles;

/// <summary>
/// A named profile as carried in a <c>.combos</c> "combosProfile" object:
/// the same name/ids/options as a <see cref="CustomProfile"/> but with no save timestamp
/// (on import the slot is re-stamped at the local clock).
/// </summary>
public sealed record SharedProfile(
    string Name,
    IReadOnlyList<string> TweakIds,
    IReadOnlyDictionary<string, string> Options)
{
    /// <summary>
    /// MinValue marks the time as unset, the same value Read uses for a missing timestamp; the
    /// caller gives the slot its real time when it saves.
    /// </summary>
    public CustomProfile ToProfile() => new(Name, TweakIds, Options, DateTimeOffset.MinValue);
}
