namespace GarteVia.Core.Machine;

/// <summary>One GPU's memory ECC: what it is now and what it will be after the next restart.</summary>
public sealed record NvidiaEccState(int Index, string Uuid, string Name, bool? Current, bool? Pending);

/// <summary>On a machine with no NVIDIA card: nothing to list, nothing to change.</summary>
public sealed class NoNvidiaEcc : INvidiaEccReader, INvidiaEccWriter
{
	/// <summary>The one instance, there being no state to keep apart.</summary>
	public static NoNvidiaEcc Instance { get; } = new();

	/// <summary>
	/// An empty list, so a caller sees no GPU rather than an error.
	/// </summary>
	public IReadOnlyList<NvidiaEccState> List() => [];

	/// <summary>
	/// Always throws, since there is no card whose ECC could be changed.
	/// </summary>
	public void Set(string uuid, bool enabled)
		=> throw new InvalidOperationException(Localization.Loc.T("No NVIDIA card with ECC memory was found."));
}
