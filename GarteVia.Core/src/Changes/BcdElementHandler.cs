using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

public sealed class BcdElementHandler
	: ChangeHandler<BcdElementChange>, IEffectfulChangeHandler
{
	public JsonNode ApplyWithEffects(
		ChangeSpec spec, IMachineReader reader, IMachineWriter writer)
	{
		ApplyOnCurrent((BcdElementChange)spec, reader, writer);
		return new JsonObject();
	}

	public void RestoreWithEffects(
		ChangeSpec spec, JsonNode original, IMachineReader reader,
		IMachineWriter writer)
		=> Restore((BcdElementChange)spec, original, writer);

	public override string Kind => "bcd.element";

	protected override JsonNode Capture(
		BcdElementChange spec, IMachineReader machine)
	{
		var reading = machine.Boot.ReadCurrent(spec.Element, spec.Type);
		return new JsonObject
		{
			["available"] = reading is not null,
			["objectId"] = reading?.ObjectId.ToString("B"),
			["existed"] = reading?.Exists,
			["value"] = reading is null ? null : Value(reading, spec.Type),
		};
	}

	protected override bool CanRestoreFaithfully(
		BcdElementChange spec, JsonNode original, out string? reason)
	{
		reason = original["available"]!.GetValue<bool>()
			? null
			: Localization.Loc.T(
				"Boot settings couldn't be read on this PC.");
		return reason is null;
	}

	protected override bool IsApplied(
		BcdElementChange spec, IMachineReader machine)
	{
		var reading = machine.Boot.ReadCurrent(spec.Element, spec.Type);
		// Can't read, can't tell — mustn't count as applied (a tweak would
		// look permanently granted). Won't drift either: it already shows
		// as applied.
		if (reading is null) return false;
		if (spec.Desired is { } want)
			return reading.Exists && Value(reading, spec.Type) == want;
		return !reading.Exists;
	}

	protected override bool MatchesOriginal(
		BcdElementChange spec, JsonNode original, IMachineReader machine)
	{
		var objectId = Guid.Parse(original["objectId"]!.GetValue<string>());
		var reading = machine.Boot.Read(objectId, spec.Element, spec.Type)
			?? machine.Boot.ReadCurrent(spec.Element, spec.Type);
		if (reading is null) return false;
		if (!original["existed"]!.GetValue<bool>()) return !reading.Exists;
		return reading.Exists
			&& Value(reading, spec.Type) == original["value"]!.GetValue<ulong>();
	}

	// Needs the boot entry; the engine uses the reader-aware path.
	protected override void Apply(BcdElementChange spec, IMachineWriter writer)
		=> throw new InvalidOperationException(
			"bcd.element is applied through the reader-aware path.");

	protected override void Restore(
		BcdElementChange spec, JsonNode original, IMachineWriter writer)
	{
		var objectId = Guid.Parse(original["objectId"]!.GetValue<string>());
		if (original["existed"]!.GetValue<bool>())
			Set(writer, objectId, spec.Element, spec.Type,
				original["value"]!.GetValue<ulong>());
		else writer.Boot.Delete(objectId, spec.Element);
	}

	// ApplyWithEffects's worker — available to alternative engines that
	// don't carry the effect interface. A boot setting the machine
	// doesn't have can't be read; that can't be adapted around, so it's
	// refused rather than half-applied.
	public static void ApplyOnCurrent(
		BcdElementChange spec, IMachineReader reader, IMachineWriter writer)
	{
		var current = reader.Boot.ReadCurrent(spec.Element, spec.Type)
			?? throw new InvalidOperationException(
				Localization.Loc.T("Boot settings couldn't be read."));
		if (spec.Desired is { } value)
			Set(writer, current.ObjectId, spec.Element, spec.Type, value);
		else writer.Boot.Delete(current.ObjectId, spec.Element);
	}

	private static void Set(
		IMachineWriter writer, Guid objectId, uint element,
		BcdValueType type, ulong value)
	{
		if (type == BcdValueType.Boolean) writer.Boot.SetBoolean(objectId, element, value != 0);
		else writer.Boot.SetInteger(objectId, element, value);
	}

	private static ulong? Value(BcdElementReading r, BcdValueType type)
		=> !r.Exists ? null
			: type == BcdValueType.Boolean
				? r.Boolean is true ? 1UL : 0UL
				: r.Integer;

	protected override JsonNode Serialize(BcdElementChange spec)
		=> new JsonObject
		{
			["element"] = spec.Element,
			["type"] = spec.Type.ToString(),
			["desired"] = spec.Desired,
			["alias"] = spec.Alias,
		};

	public override ChangeSpec DeserializeSpec(JsonNode json)
	{
		ArgumentNullException.ThrowIfNull(json);
		return new BcdElementChange(
			json["element"]!.GetValue<uint>(),
			Enum.Parse<BcdValueType>(json["type"]!.GetValue<string>()),
			json["desired"]?.GetValue<ulong>(),
			json["alias"]!.GetValue<string>());
	}

	protected override string DescribeTarget(BcdElementChange spec)
		=> Localization.Loc.T(
			$"Boot setting {spec.Alias} (current boot entry)");

	protected override string DescribeDesired(BcdElementChange spec)
		=> spec.Desired is not { } value
			? Localization.Loc.T("(removed: Windows default)")
			: spec.Type == BcdValueType.Boolean
				? value != 0 ? Localization.Loc.T("Yes") : Localization.Loc.T("No")
				: value.ToString(System.Globalization.CultureInfo.InvariantCulture);

	public override string DescribeOriginal(JsonNode original)
	{
		ArgumentNullException.ThrowIfNull(original);
		return original["existed"]?.GetValue<bool>() != true
			? Localization.Loc.T("(not set: Windows default)")
			: original["value"]!.ToString();
	}
}
