using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

// Activates a copy of a shipped power scheme, tagged so that the copy can be recognised later.
public sealed record PowerActiveSchemeChange(Guid Template, string PlanName, string Tag, IReadOnlyList<PlanSetting>? Settings = null) : ChangeSpec
{
    public const string KindName = "power.activeScheme";

    public const string UltimateTag = "[GarteVia:ultimate]";

    public override string Kind => KindName;
    /// <summary>
    /// Only the ultimate tag shares the plain ACTIVE key. Any other tag gets its own key, so the
    /// two don't count as the same target.
    /// </summary>
    public override string TargetKey => Tag == UltimateTag ? $"{KindName}:ACTIVE".ToUpperInvariant() : $"{KindName}:ACTIVE/{Tag}".ToUpperInvariant();
}
