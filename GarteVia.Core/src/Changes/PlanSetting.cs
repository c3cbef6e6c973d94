namespace GarteVia.Core.Changes;

// One setting's AC and DC values within a power scheme, addressed by its subgroup and setting guids.
public sealed record PlanSetting(Guid Subgroup, Guid Setting, uint Ac, uint Dc, string Alias);
