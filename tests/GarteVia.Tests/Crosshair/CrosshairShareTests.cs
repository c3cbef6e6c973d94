using GarteVia.Core.Crosshair;

namespace GarteVia.Tests.Crosshair;

public class CrosshairShareTests
{
    private static CrosshairImageImport NoPictures(byte[] png) => CrosshairImageImport.Refused("no pictures here");

    [Fact]
    public void A_cut_code_is_refused_as_damaged()
    {
        var code = CrosshairShare.ToCode("My cross", CrosshairPresets.Find("cross-dot").Design, _ => null, out _);

        var cut = CrosshairShare.ReadCode(code![..^6], NoPictures, out var error);

        Assert.Null(cut);
        Assert.Contains("damaged", error);
    }
}
