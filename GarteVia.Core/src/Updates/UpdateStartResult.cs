namespace GarteVia.Core.Updates;

/// <summary>What starting the downloaded installer produced.</summary>
/// <param name="Started">Whether it was started.</param>
/// <param name="Detail">What it reported, or why it failed, for the log.</param>
public sealed record UpdateStartResult(bool Started, string? Detail);
