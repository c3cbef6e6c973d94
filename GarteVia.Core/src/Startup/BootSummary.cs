namespace GarteVia.Core.Startup;

/// <summary>What the last restart cost, against what this machine usually takes.</summary>
/// <remarks>
/// "Usual" is the median rather than a mean or a best, because the best boot is usually
/// flattering and a mean is dragged by the one update cycle - restart, install, reboot -
/// that finished in ninety seconds. "Usual" has to mean something to a user who never
/// chose this number.
/// </remarks>
/// <param name="Counted">How many of the most recent boots the usual and fastest figures were taken over.</param>
/// <param name="Before">Median of the boots before the first change, when there are enough on both sides.</param>
/// <param name="Since">Median of the boots since the first change, when there are enough on both sides.</param>
public sealed record BootSummary(BootRecord Last, TimeSpan Typical, TimeSpan Fastest, int Counted, TimeSpan? Before, int BeforeCount, TimeSpan? Since, int SinceCount);
