/*
 * Checks the memory and storage advice built from hardware details. Each test fills only the field
 * it needs on HardwareDetails.Empty, then reads back the tips, their kind and their order.
 */
using GarteVia.Core.Actions;
using GarteVia.Core.Hardware;
using GarteVia.Core.SystemModel;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Hardware;

public class HardwareAdviceTests
{
    [Fact]
    public void Memory_below_its_rated_speed_points_at_the_EXPO_guide()
    {
        var system = SystemInfoBuilder.Build(GamingDesktop.Facts);
        // Both sticks are alike: 16 GiB, rated 6000, running at 4800. The test expects one tip for
        // them, not one per slot.
        MemoryModule Stick(string slot) => new(16UL << 30, 6000, 4800, 34, "Kingston", "KF560C36-16", slot);

        var memory = HardwareAdvice.Memory(system, HardwareDetails.Empty with { Memory = [Stick("DIMM A2"), Stick("DIMM B2")] });

        var tip = Assert.Single(memory.Tips);
        Assert.Equal((HardwareTipKind.Action, "expo"), (tip.Kind, tip.GuideId));
        Assert.StartsWith("Your memory runs at 4800 MT/s but is rated for 6000 MT/s.", tip.Text);
    }

    [Fact]
    public void A_failing_drive_comes_first_in_the_storage_advice()
    {
        var drive = new PhysicalDrive("Samsung SSD 870", DriveMedia.Ssd, DriveBus.Sata, 1_000_000_000_000)
        {
            Health = new DriveHealth(DriveHealthStatus.Unhealthy, WearPercent: 95),
        };

        // The drive is both reported unhealthy and worn to 95%. The failing tip is expected first
        // and the wear tip second.
        var storage = HardwareAdvice.Storage(HardwareDetails.Empty with { Drives = [drive], TrimOn = true });

        Assert.Equal(HardwareTipKind.Action, storage.Tips[0].Kind);
        Assert.Equal("Samsung SSD 870: Windows reports this drive as failing. Back up your files now and plan to replace it.", storage.Tips[0].Text);
        Assert.Contains("95% of its rated life", storage.Tips[1].Text);
    }
}
