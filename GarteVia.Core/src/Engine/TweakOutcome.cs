namespace GarteVia.Core.Engine;

/// <summary>What happened to one tweak (or action) in a run.</summary>
public sealed record TweakOutcome(string Id, string Name, OutcomeKind Kind, string? Detail = null);
