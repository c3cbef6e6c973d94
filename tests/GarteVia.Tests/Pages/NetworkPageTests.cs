using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>The Network page's Premium tools, on Free: Network Priority and the Adapter Tuner.</summary>
public class NetworkPageTests
{
    /// <summary>An Ethernet driver with Receive Side Scaling off, 512 receive buffers of up to 2048, and flow control on.</summary>
    private sealed class Adapter : INetworkAdapterReader
    {
        public bool IsPresent(Guid adapter) => true;

        public AdvancedProperty ReadAdvanced(Guid adapter, string keyword) => keyword switch
        {
            "*RSS" => new("*RSS", "0", "Disabled", "1", ["0", "1"]),
            "*ReceiveBuffers" => new("*ReceiveBuffers", "512", "512", "512", ["256", "512", "1024", "2048"]),
            "*FlowControl" => new("*FlowControl", "3", "Rx & Tx Enabled", "3", ["0", "1", "2", "3"]),
            _ => null!,
        };

        public string ReadPowerFeature(Guid adapter, string feature) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_game_found_is_listed_but_on_Free_marking_it_asks_for_Premium_and_writes_no_policy()
    {
        var rig = new GuiRig(NetworkToolTweaks.GameQos);
        rig.Machine.SetValue(RegistryPath.Parse(@"HKLM\SOFTWARE\Respawn\Apex", RegistryViewKind.Native64), "Install Dir",
            new RegistryValue.Str(@"D:\Games\Apex Legends"));
        rig.Machine.Files.Files[WinPath.Parse(@"D:\Games\Apex Legends\r5apex.exe")] = [];
        var shell = rig.Shell();
        var priority = shell.Tool<NetworkPriorityViewModel>("network");

        await priority.LoadAsync();
        var apex = Assert.Single(priority.Rows);
        await apex.ToggleCommand.ExecuteAsync(null);

        Assert.Equal(("Apex Legends", "r5apex.exe", "Normal"), (apex.Name, apex.ProgramsText, apex.StatusText));
        Assert.Equal(TweakTier.Premium, shell.UpgradeScreen!.Wanted);
        Assert.Empty(rig.Machine.GetSubKeyNames(RegistryPath.Parse(GameQosTweak.PoliciesKey, RegistryViewKind.Native64)));
    }

    [Fact]
    public async Task The_tuner_recommends_values_for_the_active_adapter_and_on_Free_cannot_apply_them()
    {
        var rig = new GuiRig();
        rig.Machine.Adapters = new Adapter();
        var ethernet = new AdapterFacts
        {
            InterfaceGuid = Guid.NewGuid(), InterfaceIndex = 7, Name = "Ethernet", Description = "Intel(R) Ethernet Controller I225-V",
            Status = "Up", PnpDeviceId = @"PCI\VEN_8086&DEV_15F3", NdisPhysicalMedium = 14, HardwareInterface = true,
        };
        var pc = new FakeDesktop(GamingDesktop.Facts with { Network = new() { DefaultRouteInterfaceIndex = 7, Adapters = [ethernet] } });
        var tuner = rig.Shell(s => s with { System = pc }).Tool<AdapterTunerViewModel>("network");

        await tuner.LoadAsync();

        Assert.Equal("Intel Ethernet Controller I225-V (Ethernet)", tuner.AdapterName);
        Assert.Equal([("Receive Side Scaling", "Disabled", "Enabled", true), ("Receive buffers", "512", "2048", true),
            ("Flow control", "Rx & Tx Enabled", "Keep as is", false)], tuner.Rows.Select(r => (r.Property.Name, r.Current, r.Recommended, r.IsSelected)));
        Assert.False(tuner.ApplyCommand.CanExecute(null));
    }
}
