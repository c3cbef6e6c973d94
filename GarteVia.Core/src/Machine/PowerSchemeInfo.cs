namespace GarteVia.Core.Machine;

/// <summary>A power plan, by GUID and by its human-readable name.</summary>
public sealed record PowerSchemeInfo(Guid Id, string Name);
