/*
 * Checks that a board maker's name maps to a brand, that the guide gives that brand's setup and
 * save keys, and that settings for the other processor vendor are left out.
 */
using GarteVia.Core.Hardware;
using GarteVia.Core.SystemModel;

namespace GarteVia.Tests.Hardware;

public class BiosGuideTests
{
    [Fact]
    public void An_MSI_board_with_an_Intel_processor_gets_MSI_keys_and_no_AMD_only_setting()
    {
        var guide = BiosGuide.For(BiosGuide.Detect("Micro-Star International Co., Ltd."), uefi: true, CpuVendor.Intel);

        Assert.Equal((BoardBrand.Msi, "MSI", "Del", "F10"), (guide.Brand, guide.BrandName, guide.SetupKey, guide.SaveKey));
        Assert.StartsWith("EZ Mode: the A-XMP / EXPO switch", guide.Settings[0].Where);
        Assert.DoesNotContain(guide.Settings, s => s.Name.Contains("AMD", StringComparison.Ordinal));
    }
}
