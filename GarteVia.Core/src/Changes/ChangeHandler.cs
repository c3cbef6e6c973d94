using System.Text.Json.Nodes;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>A statement about one spec alone: the type-erased face of
/// <see cref="ChangeHandler{TSpec}"/>, which is what the registry and an
/// alternative engine both dispatch through.</summary>
public interface IChangeHandler
{
	string Kind { get; }
	JsonNode Capture(ChangeSpec spec, IMachineReader machine);
	bool CanRestoreFaithfully(ChangeSpec spec, JsonNode original, out string? reason);
	bool IsApplied(ChangeSpec spec, IMachineReader machine);
	bool MatchesOriginal(ChangeSpec spec, JsonNode original, IMachineReader machine);
	bool IsDrifted(ChangeSpec spec, JsonNode original, IMachineReader machine);
	void Apply(ChangeSpec spec, IMachineWriter writer);
	void Restore(ChangeSpec spec, JsonNode original, IMachineWriter writer);
	JsonNode SerializeSpec(ChangeSpec spec);
	ChangeSpec DeserializeSpec(JsonNode json);
	string DescribeTarget(ChangeSpec spec);
	string DescribeDesired(ChangeSpec spec);
	string DescribeOriginal(JsonNode original);
}

/// <summary>A change that must travel with a consequence the writer alone
/// can't carry out — live network adapters, a running firewall service,
/// resident services. Same contract as its base, plus the reader the
/// consequence needs: the one bypass of the engine's writer-only
/// discipline, and nothing else takes it.</summary>
public interface IEffectfulChangeHandler : IChangeHandler
{
	/// <summary>Apply plus, in the same breath, the machine-level
	/// consequence that makes it real. Returns the effect's details to
	/// fold into this change's original.</summary>
	JsonNode ApplyWithEffects(ChangeSpec spec, IMachineReader reader, IMachineWriter writer);

	/// <summary>Restore plus that consequence's undo.</summary>
	void RestoreWithEffects(
		ChangeSpec spec, JsonNode original, IMachineReader reader, IMachineWriter writer);
}

/// <summary>Everything known about one change kind: what it captures
/// across the boundary, what undoing it can promise, what's in effect,
/// and how a spec serializes. Handlers are stateless by obligation — the single instance serves every engine on
/// every thread, and anything that differs between engine instances must
/// travel as an argument, not a field.
///
/// Statements about an already-captured change are behavioral, never a
/// type probe: a kind doesn't know its own variant.</summary>
public abstract class ChangeHandler<TSpec> : IChangeHandler
	where TSpec : ChangeSpec
{
	public abstract string Kind { get; }

	/// <summary>Captures the live state before anything of the
	/// batch has been applied: it must be the pre-apply state regardless of
	/// what a previous apply of the same spec left behind — uninstall
	/// restoring a value only a session had changed is the worked example.</summary>
	public JsonNode Capture(ChangeSpec spec, IMachineReader machine)
		=> Capture((TSpec)spec, machine);
	public bool CanRestoreFaithfully(
		ChangeSpec spec, JsonNode original, out string? reason)
		=> CanRestoreFaithfully((TSpec)spec, original, out reason);
	public bool IsApplied(ChangeSpec spec, IMachineReader machine)
		=> IsApplied((TSpec)spec, machine);
	public bool MatchesOriginal(
		ChangeSpec spec, JsonNode original, IMachineReader machine)
		=> MatchesOriginal((TSpec)spec, original, machine);
	public bool IsDrifted(ChangeSpec spec, JsonNode original, IMachineReader machine)
		=> IsDrifted((TSpec)spec, original, machine);
	public void Apply(ChangeSpec spec, IMachineWriter writer)
		=> Apply((TSpec)spec, writer);
	public void Restore(
		ChangeSpec spec, JsonNode original, IMachineWriter writer)
		=> Restore((TSpec)spec, original, writer);
	public JsonNode SerializeSpec(ChangeSpec spec) => Serialize((TSpec)spec);
	public string DescribeTarget(ChangeSpec spec)
		=> DescribeTarget((TSpec)spec);
	public string DescribeDesired(ChangeSpec spec)
		=> DescribeDesired((TSpec)spec);

	protected abstract JsonNode Capture(TSpec spec, IMachineReader machine);
	protected virtual bool CanRestoreFaithfully(
		TSpec spec, JsonNode original, out string? reason)
	{
		reason = null;
		return true;
	}
	protected abstract bool IsApplied(TSpec spec, IMachineReader machine);
	protected abstract bool MatchesOriginal(
		TSpec spec, JsonNode original, IMachineReader machine);
	protected virtual bool IsDrifted(
		TSpec spec, JsonNode original, IMachineReader machine)
		=> !IsApplied(spec, machine) && !MatchesOriginal(spec, original, machine);

	protected abstract void Apply(TSpec spec, IMachineWriter writer);
	protected abstract void Restore(
		TSpec spec, JsonNode original, IMachineWriter writer);
	protected abstract JsonNode Serialize(TSpec spec);
	public abstract ChangeSpec DeserializeSpec(JsonNode json);

	protected abstract string DescribeTarget(TSpec spec);
	protected abstract string DescribeDesired(TSpec spec);
	public abstract string DescribeOriginal(JsonNode original);
}
