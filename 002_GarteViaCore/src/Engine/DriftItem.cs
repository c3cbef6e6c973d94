namespace GarteVia.Core.Engine;

/// <summary>A value that something else changed after the tweak set it.</summary>
public sealed record DriftItem(string TweakId, string Name, string Target, string Desired, string Original);
