namespace GarteVia.Core.Engine;

/// <summary>A tweak left out of a plan, and why.</summary>
public sealed record SkippedItem(string Id, string Name, SkipReason Reason, string Text);
