/*
 * Describes the machine-wide hibernation switch as an on/off toggle tweak.
 */
namespace GarteVia.Core.Changes;

/// <summary>Whether the machine can hibernate.</summary>
public sealed record HibernationChange(bool Enabled) : ToggleChange(Enabled)
{
    public const string KindName = "power.hibernate";

    public override string Kind => KindName;

    /// <summary>
    /// Evaluates to "POWER.HIBERNATE:SYSTEM" for every instance, whatever Enabled holds.
    /// </summary>
    public override string TargetKey => $"{KindName}:SYSTEM".ToUpperInvariant();
}
