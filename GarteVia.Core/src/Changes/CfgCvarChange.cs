using GarteVia.Core.Abstractions;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace GarteVia.Core.Changes;

/// <summary>One cvar line in a game's cfg file. Writing one can't revert
/// itself — the line might have been the user's — so undo is file-level:
/// the line is whatever the original file had, and nothing else is touched.</summary>
public sealed record CfgCvarChange(
	WinPath File, string Name, string Value,
	IReadOnlyList<string> ProcessNames, string GameName) : ChangeSpec
{
	public const string KindName = "cfg.cvar";
	public override string Kind => KindName;
	public override string TargetKey
		=> $"{KindName}:{File.Value}|{Name}".ToUpperInvariant();

	public bool Equals(CfgCvarChange? other)
		=> other is not null
			&& File.Equals(other.File)
			&& string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
			&& Value == other.Value
			&& GameName == other.GameName
			&& ProcessNames.SequenceEqual(other.ProcessNames);

	public override int GetHashCode()
		=> HashCode.Combine(File, Name.ToUpperInvariant(), Value);
}

public sealed class CfgCvarHandler : IEffectfulChangeHandler
{
	public string Kind => CfgCvarChange.KindName;

	public JsonNode Capture(ChangeSpec spec, IMachineReader machine)
	{
		ArgumentNullException.ThrowIfNull(machine);
		var s = (CfgCvarChange)spec;
		var bytes = machine.GameFiles.ReadAllBytes(s.File);
		var doc = bytes is null ? null : CfgDocument.Parse(bytes);
		var all = doc?.GetAll(s.Name) ?? Array.Empty<string>();
		return new JsonObject
		{
			["fileExists"] = bytes is not null,
			["lineExists"] = all.Count > 0,
			["value"] = all.Count > 0 ? all[^1] : null,
			// One cvar on a line with other commands is shown, not
			// rewritten — and that's checked at capture, so another
			// machine's different cfg can't be written blind.
			["occurrences"] = all.Count,
			["editable"] = doc?.IsEditable(s.Name) ?? true,
		};
	}

	public bool CanRestoreFaithfully(
		ChangeSpec spec, JsonNode original, out string? reason)
	{
		ArgumentNullException.ThrowIfNull(original);
		var s = (CfgCvarChange)spec;
		var n = original["occurrences"]!.GetValue<int>();
		reason = n > 1
			? Localization.Loc.T(
				$"\"{s.Name}\" appears more than once in {s.GameName}'s {s.File.Name}, so it isn't changed.")
			: original["editable"]!.GetValue<bool>()
				? null
				: Localization.Loc.T(
					$"\"{s.Name}\" shares a line with other commands in {s.GameName}'s {s.File.Name}, so it isn't changed.");
		return reason is null;
	}

	public bool IsApplied(ChangeSpec spec, IMachineReader machine)
	{
		var s = (CfgCvarChange)spec;
		return CfgDocument.Same(Current(s, machine), s.Value);
	}

	public bool MatchesOriginal(
		ChangeSpec spec, JsonNode original, IMachineReader machine)
	{
		ArgumentNullException.ThrowIfNull(original);
		var current = Current((CfgCvarChange)spec, machine);
		return original["lineExists"]!.GetValue<bool>()
			? CfgDocument.Same(current, original["value"]!.GetValue<string>())
			: current is null;
	}

	public bool IsDrifted(
		ChangeSpec spec, JsonNode original, IMachineReader machine)
		=> !IsApplied(spec, machine) && !MatchesOriginal(spec, original, machine);

	public void Apply(ChangeSpec spec, IMachineWriter writer)
		=> throw new InvalidOperationException(
			"cfg.cvar needs the reader; the engine calls the effectful path.");

	public void Restore(ChangeSpec spec, JsonNode original, IMachineWriter writer)
		=> throw new InvalidOperationException(
			"cfg.cvar needs the reader; the engine calls the effectful path.");

	public JsonNode ApplyWithEffects(
		ChangeSpec spec, IMachineReader reader, IMachineWriter writer)
	{
		ArgumentNullException.ThrowIfNull(reader);
		ArgumentNullException.ThrowIfNull(writer);
		var s = (CfgCvarChange)spec;
		RefuseWhileRunning(s, reader);
		var bytes = reader.GameFiles.ReadAllBytes(s.File);
		var doc = bytes is null ? CfgDocument.Empty() : CfgDocument.Parse(bytes);
		doc.Set(s.Name, s.Value);
		writer.GameFiles.WriteAllBytesAtomic(s.File, doc.ToBytes());
		return new JsonObject { ["createdFile"] = bytes is null };
	}

	public void RestoreWithEffects(
		ChangeSpec spec, JsonNode original, IMachineReader reader,
		IMachineWriter writer)
	{
		ArgumentNullException.ThrowIfNull(original);
		ArgumentNullException.ThrowIfNull(reader);
		ArgumentNullException.ThrowIfNull(writer);
		var s = (CfgCvarChange)spec;
		RefuseWhileRunning(s, reader);
		var bytes = reader.GameFiles.ReadAllBytes(s.File);
		if (bytes is null) return;
		var doc = CfgDocument.Parse(bytes);
		if (original["lineExists"]!.GetValue<bool>())
			doc.Set(s.Name, original["value"]!.GetValue<string>());
		else doc.Remove(s.Name);
		// An empty file that didn't exist before goes again; one that did
		// exist keeps its comments.
		var created = original["effects"]?["createdFile"]?.GetValue<bool>() is true
			|| original["fileExists"]?.GetValue<bool>() is false;
		if (created && doc.IsBlank)
			writer.GameFiles.Delete(s.File);
		else writer.GameFiles.WriteAllBytesAtomic(s.File, doc.ToBytes());
	}

	public JsonNode SerializeSpec(ChangeSpec spec)
	{
		var s = (CfgCvarChange)spec;
		return new JsonObject
		{
			["file"] = s.File.Value,
			["name"] = s.Name,
			["value"] = s.Value,
			["processes"] = new JsonArray([.. s.ProcessNames.Select(p => (JsonNode?)p)]),
			["game"] = s.GameName,
		};
	}

	public ChangeSpec DeserializeSpec(JsonNode json)
	{
		ArgumentNullException.ThrowIfNull(json);
		return new CfgCvarChange(
			WinPath.Parse(json["file"]!.GetValue<string>()),
			json["name"]!.GetValue<string>(),
			json["value"]!.GetValue<string>(),
			[.. json["processes"]!.AsArray()
				.Select(p => p!.GetValue<string>())],
			json["game"]!.GetValue<string>());
	}

	public string DescribeTarget(ChangeSpec spec)
	{
		var s = (CfgCvarChange)spec;
		return $"{s.GameName} {s.File.Name} › {s.Name}";
	}

	public string DescribeDesired(ChangeSpec spec) => ((CfgCvarChange)spec).Value;

	public string DescribeOriginal(JsonNode original)
	{
		ArgumentNullException.ThrowIfNull(original);
		if (original["lineExists"]?.GetValue<bool>() is not true)
			return original["fileExists"]?.GetValue<bool>() is false
				? Localization.Loc.T("(no file yet)")
				: Localization.Loc.T("(not set)");
		return original["value"]!.GetValue<string>();
	}

	/// <summary>The game rewrites its cfg when it exits — an edit made
	/// while it runs would just be overwritten by it then, after the
	/// good-sounding "applied".</summary>
	private static void RefuseWhileRunning(
		CfgCvarChange s, IMachineReader reader)
	{
		if (reader.GameFiles.AnyProcessRunning(s.ProcessNames))
			throw new InvalidOperationException(
				Localization.Loc.T(
					$"{s.GameName} is running. Close it, then try again."));
	}

	private static string? Current(CfgCvarChange s, IMachineReader machine)
	{
		var bytes = machine.GameFiles.ReadAllBytes(s.File);
		return bytes is null ? null : CfgDocument.Parse(bytes).Get(s.Name);
	}
}
