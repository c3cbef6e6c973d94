using GarteVia.Core.Crosshair;

namespace GarteVia.Tests.Crosshair;

public class CrosshairGeometryTests
{
    [Fact]
    public void Each_layer_of_the_classic_cross_has_its_pixel_box()
    {
        // Gap 3, length 6, thickness 2: the right arm starts 4 pixels out, centred on the row.
        var boxes = CrosshairGeometry.LayerBoxes(CrosshairPresets.Classic.Design);

        Assert.Equal(new CrosshairBox(4, -1, 6, 2), boxes[0]);
        Assert.Equal(new CrosshairBox(-10, -1, 6, 2), boxes[1]);
        Assert.Equal(new CrosshairBox(-1, -1, 2, 2), boxes[^1]);
    }
}
