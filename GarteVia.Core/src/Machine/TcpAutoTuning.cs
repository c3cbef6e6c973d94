namespace GarteVia.Core.Machine;

/// <summary>
/// The levels the host's TCP receive window auto-tuning can be set to.
/// </summary>
public static class TcpAutoTuning
{
	/// <summary>Windows's own value for the receive window.</summary>
	public const string Normal = "normal";
	/// <summary>
	/// The order runs from no auto-tuning at all to the least restricted level, with Windows's own
	/// value in the middle.
	/// </summary>
	public static IReadOnlyList<string> Levels { get; } = ["disabled", "highlyrestricted", "restricted", Normal, "experimental"];
	/// <summary>
	/// Matching is ordinal, so case counts: "Normal" is not a level.
	/// </summary>
	public static bool IsLevel(string level) => level is not null && Levels.Contains(level, StringComparer.Ordinal);
}
