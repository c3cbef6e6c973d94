namespace GarteVia.Core.Engine;

/// <summary>A value that something else changed after the tweak set it.</summary>
public sealed record DriftItem(string TweakId, string TweakName, string Description, string WeSet, string Original);
