using System.Text.Json.Nodes;

using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Core.Scripting;

namespace GarteVia.Platform.Network;

/// <summary>
/// DNS servers straight from the registry. The per-adapter
/// <c>Interfaces\{guid}</c> keys are read directly, so no shell is involved
/// in reading. Writes and cache flushes go through PowerShell scripts.
/// </summary>
public sealed class DnsService(IRegistryReader registry, IPowerShellRunner powerShell)
	: IDnsReader, IDnsWriter
{
	public DnsState? Read(Guid adapter, DnsFamily family)
	{
		RegistryPath interfaceKey = InterfaceKey(adapter, family);

		// A missing key reads as null rather than an empty state, so callers can tell an adapter
		// with no Tcpip entry from one with no servers.
		if (!registry.KeyExists(interfaceKey))
		{
			return null;
		}

		// A REG_MULTI_SZ value is joined with commas first, so both value kinds reach ParseList as
		// one comma-separated string; a missing value reads as null.
		IReadOnlyList<string> configured = DnsAddresses.ParseList(Text(interfaceKey, "NameServer"));

		// An empty NameServer means DHCP supplies the servers, or the adapter
		// isn't managed by the Tcpip stack at all (a VPN virtual adapter).
		if (configured.Count > 0)
		{
			// Static servers still report the DHCP flag, since an adapter can take its address by
			// DHCP while its DNS servers are fixed.
			return new DnsState(Static: true, configured, DhcpEnabled(interfaceKey, family));
		}

		return new DnsState(Static: false, DnsAddresses.ParseList(Text(interfaceKey, "DhcpNameServer")),
			DhcpEnabled(interfaceKey, family));
	}

	public void SetStatic(Guid adapter, DnsFamily family, IReadOnlyList<string> servers)
	{
		// Servers go to the script as a JSON array in the order given; ResetToAutomatic sends null
		// for the same key instead.
		Run(Scripts.DnsSet, new JsonObject
		{
			["guid"] = adapter.ToString("B"),
			["family"] = family.ToString(),
			["servers"] = new JsonArray([.. servers.Select(s => (JsonNode)s)])
		});
	}

	public void ResetToAutomatic(Guid adapter, DnsFamily family)
	{
		Run(Scripts.DnsSet, new JsonObject
		{
			["guid"] = adapter.ToString("B"),
			["family"] = family.ToString(),
			["servers"] = null
		});
	}

	public void FlushCache()
	{
		Run(Scripts.DnsFlush, []);
	}

	internal static RegistryPath InterfaceKey(Guid adapter, DnsFamily family)
	{
		// The uppercase GUID in braces, as Windows names the key.
		string service = family == DnsFamily.IPv4 ? "Tcpip" : "Tcpip6";
		return RegistryPath.Parse(
			$@"HKLM\SYSTEM\CurrentControlSet\Services\{service}\Parameters\Interfaces\" +
			adapter.ToString("B").ToUpperInvariant(),
			RegistryViewKind.Native64);
	}

	private bool DhcpEnabled(RegistryPath key, DnsFamily family)
	{
		// IPv6 doesn't have an enable switch in this key.
		if (family == DnsFamily.IPv6)
		{
			// IPv6 always reads as DHCP-enabled.
			return true;
		}

		return registry.Read(key, "EnableDHCP").Value is RegistryValue.DWord { Value: 1 };
	}

	private string? Text(RegistryPath key, string name)
	{
		return registry.Read(key, name).Value switch
		{
			RegistryValue.Str text => text.Value,
			RegistryValue.MultiStr list => string.Join(',', list.Values),
			_ => null
		};
	}

	private void Run(PowerShellScript script, JsonObject args)
	{
		// Every write and flush waits at most 60 seconds, and a failed script surfaces as an
		// exception carrying its trimmed standard error.
		PowerShellResult result = powerShell.Run(script, args.ToJsonString(), TimeSpan.FromSeconds(60));

		if (!result.Succeeded)
		{
			throw new InvalidOperationException($"{script.Name} failed: {result.StandardError.Trim()}");
		}
	}
}
