using System.Diagnostics.CodeAnalysis;
using System.Collections.Frozen;

namespace GarteVia.Core.Changes;

public static class ChangeHandlers
{
	public static IReadOnlyDictionary<string, IChangeHandler> All { get; } =
		new IChangeHandler[]
		{
			new RegistryValueHandler(),
			new PowerSettingHandler(),
			new PowerActiveSchemeHandler(),
			new RegistryBitsHandler(),
			new NetAdapterAdvancedHandler(),
			new NetAdapterPowerHandler(),
			new DevicePowerHandler(),
			new BcdElementHandler(),
			new DnsServersHandler(),
			new IniKeyEffectfulHandler(),
			new NvidiaDrsHandler(),
			new CfgCvarHandler(),
			new ScheduledTaskHandler(),
			new TcpAutoTuningHandler(),
			new HibernationHandler(),
			new ReservedStorageHandler(),
			new DeviceEnabledHandler(),
			new TcpRssHandler(),
			new FirewallRuleHandler(),
			new RegistryListEntryHandler(),
			new NvidiaEccHandler(),
			new RegistryFlagsHandler(),
		}.ToDictionary(h => h.Kind, StringComparer.Ordinal);
}
