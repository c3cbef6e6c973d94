using System.Text.Json.Nodes;

using GarteVia.Core.Machine;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Network;

/// <summary>
/// The Network Discovery firewall rule group.
///
/// One script reads every rule back, and the result is cached briefly so a
/// second caller inside the cache window doesn't start PowerShell again.
/// </summary>
public sealed class FirewallRules(IPowerShellRunner powerShell, TimeProvider time)
	: IFirewallReader, IFirewallWriter
{
	internal static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(10);

	private readonly System.Threading.Lock _gate = new();
	private (DateTimeOffset At, IReadOnlyList<FirewallRuleFacts> Rules)? _cache;

	public IReadOnlyList<FirewallRuleFacts> NetworkDiscoveryRules()
	{
		lock (_gate)
		{
			// The lock covers only the cache check and store, not the script run, so two callers
			// that both miss the cache can each start PowerShell; the later store wins.
			if (_cache is { } cached && time.GetUtcNow() - cached.At < CacheFor)
			{
				return cached.Rules;
			}
		}

		PowerShellResult result =
			powerShell.Run(Scripts.FirewallDiscoveryRead, timeout: TimeSpan.FromSeconds(60));

		if (!result.Succeeded)
		{
			throw new InvalidOperationException(
				$"Couldn't read the firewall's Network Discovery rules: {result.StandardError.Trim()}");
		}

		IReadOnlyList<FirewallRuleFacts> rules = Parse(result.Json);

		lock (_gate)
		{
			// The timestamp is taken after the script finishes, so the 10-second window counts
			// from when the data arrived, not from when the call began.
			_cache = (time.GetUtcNow(), rules);
		}

		return rules;
	}

	public bool? ReadEnabled(string ruleName) =>
		NetworkDiscoveryRules().FirstOrDefault(r => string.Equals(r.Name, ruleName, StringComparison.OrdinalIgnoreCase))?.Enabled;

	public void SetEnabled(string ruleName, bool enabled)
	{
		lock (_gate)
		{
			// The cache is cleared before the change runs, so a read made after SetEnabled, even
			// one that failed, never gets the state from before the change.
			_cache = null;
		}

		JsonObject parameters = new()
		{
			["name"] = ruleName,
			["enabled"] = enabled
		};

		PowerShellResult result =
			powerShell.Run(Scripts.FirewallRuleSet, parameters.ToJsonString());

		if (!result.Succeeded)
		{
			throw new InvalidOperationException($"Couldn't change the firewall rule: {result.StandardError.Trim()}");
		}

		JsonArray? rows = JsonNode.Parse(result.Json) as JsonArray;

		// The script reads the rule back. A rule that doesn't exist, or one
		// that didn't change, must surface as a failure, never as a silent no-op.
		bool ok = rows?.FirstOrDefault()?["enabled"]?.GetValue<bool>() == enabled;

		if (!ok)
		{
			throw new InvalidOperationException(
				$"Windows didn't {(enabled ? "enable" : "disable")} the firewall rule {ruleName}.");
		}
	}

	/// <summary>
	/// The script's JSON output, decoded to the facts the page reads.
	/// Anything that isn't valid JSON reads as no rules.
	/// </summary>
	internal static IReadOnlyList<FirewallRuleFacts> Parse(string json)
	{
		try
		{
			JsonNode? root = JsonNode.Parse(json);

			// A single nested array is unwrapped to the rule rows.
			JsonArray rows = root is JsonArray {Count: 1} single && single[0] is JsonArray nested ? nested :
				root as JsonArray ?? [];

			List<FirewallRuleFacts> facts = [];

			facts.AddRange(rows.OfType<JsonObject>()
				.Where(r => r["name"]?.GetValue<string>() is { Length: > 0 })
				.Select(r => new FirewallRuleFacts(
					r["name"]!.GetValue<string>(),
					r["displayName"]?.GetValue<string>() ?? string.Empty,
					r["profile"]?.GetValue<string>() ?? string.Empty,
					r["enabled"]?.GetValue<bool>() ?? false)));

			return facts;
		}
		catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
		{
			return [];
		}
	}
}
