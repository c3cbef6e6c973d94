using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>DWORD values under the active adapter's key in Tcpip\Parameters\Interfaces\&lt;GUID&gt;. Nothing changes when there is no
/// active adapter or the network reports a blocker.</summary>
public sealed class NetworkInterfaceTweak : DeclarativeTweak
{
    /// <summary>
    /// Per-adapter keys sit under this one, named by the interface GUID in braces.
    /// </summary>
    public const string InterfacesKey = @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

    public required IReadOnlyList<(string Value, uint Data)> Values { get; init; }

    /// <summary>
    /// The adapter GUID is a wildcard here because the active adapter is only known when the
    /// changes are described; targets are upper-cased.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        Values.Select(v => new TargetPattern($"registry.value:{InterfacesKey}\\*\\{v.Value}".ToUpperInvariant())).ToList();

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        var active = context.System.Network?.Active;
        // Blocker is checked here as well as in applicability, because the network state can
        // change between the check and the describe.
        if (active is null || context.System.Network!.Blocker is not null) return Array.Empty<ChangeSpec>();
        // The "B" format writes the GUID in braces, as the subkey names are; the 64-bit view is
        // used so a 32-bit process doesn't land in a redirected key.
        var key = RegistryPath.Parse($"{InterfacesKey}\\{active.InterfaceGuid:B}", RegistryViewKind.Native64);
        return Values.Select(v => (ChangeSpec)new RegistryValueChange(key, v.Value, new RegistryValue.DWord(v.Data))).ToList();
    }

    /// <summary>Applicable when the network adapters could be read and nothing blocks them; reported otherwise.</summary>
    public static Applicability NeedsActiveAdapter(SystemInfo s) => s.Network is null
        ? Applicability.No(Localization.Loc.T("Your network adapters couldn't be read."))
        : s.Network.AdapterBlocker is { } blocker ? Applicability.No(blocker) : Applicability.Yes;
}
