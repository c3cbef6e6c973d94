namespace GarteVia.Core.Ai;

/// <summary>The server's last count of questions left, remembered with the day and who was asking.</summary>
/// <param name="Day">The UTC day it is for, as yyyy-MM-dd.</param>
/// <param name="AskedAs">"licence", "token" or "free".</param>
/// <param name="Left">Questions left that day.</param>
/// <param name="Limit">Questions that day allows.</param>
public sealed record AiQuota(string Day, string AskedAs, int Left, int Limit);
