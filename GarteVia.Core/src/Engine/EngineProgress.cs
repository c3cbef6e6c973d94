namespace GarteVia.Core.Engine;

/// <summary>How far a run has got.</summary>
public sealed record EngineProgress(string Message, int Done, int Total);
