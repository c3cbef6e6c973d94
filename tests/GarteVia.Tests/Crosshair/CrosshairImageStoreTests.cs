using GarteVia.Core.Abstractions;
using GarteVia.Core.Crosshair;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Crosshair;

public class CrosshairImageStoreTests
{
    [Fact]
    public void A_picture_is_read_back_shrunk_and_turned()
    {
        // 4 × 2: the left half red, the right half blue.
        byte[] red = [255, 0, 0, 255], blue = [0, 0, 255, 255];
        var rgba = new[] { red, red, blue, blue, red, red, blue, blue }.SelectMany(p => p).ToArray();
        var files = new MemoryAppDataStore();
        var paths = new AppPaths(new FakeKnownFolders());
        var id = new CrosshairImageStore(files, paths).Import(CrosshairPng.Encode(new CrosshairPixels(4, 2, rgba))).Id;

        // A second store has nothing cached, so the picture is decoded from the stored file.
        var turned = new CrosshairImageStore(files, paths).Raster(id, 2, 1, 90)!;

        Assert.Equal((1, 2), (turned.Width, turned.Height));
        Assert.Equal(((byte)255, (byte)0, (byte)0, (byte)255), turned[0, 0]);
        Assert.Equal(((byte)0, (byte)0, (byte)255, (byte)255), turned[0, 1]);
    }
}
