/*
 * Holds engine settings: two test-only switches, restore-point polling defaults (10 attempts, one
 * second apart) and a three-second high-risk minimum.
 */
namespace GarteVia.Core.Engine;

public sealed record EngineOptions
{
    public bool AllowServerForContractTests { get; init; }
    public bool ApplyRetiredForTests { get; init; }

    public int RestorePointPollAttempts { get; init; } = 10;
    public TimeSpan RestorePointPollDelay { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan HighRiskMinimumShown { get; init; } = TimeSpan.FromSeconds(3);
}
