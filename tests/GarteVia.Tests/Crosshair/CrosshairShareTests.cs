using GarteVia.Core.Crosshair;

namespace GarteVia.Tests.Crosshair;

public class CrosshairShareTests
{
    private static CrosshairImageImport NoPictures(byte[] png) => CrosshairImageImport.Refused("no pictures here");

    [Fact]
    public void A_code_brings_back_its_crosshair_and_a_cut_code_is_refused()
    {
        var design = CrosshairPresets.Find("cross-dot").Design;
        var code = CrosshairShare.ToCode("  My   cross ", design, _ => null, out _);

        var back = CrosshairShare.ReadCode(code, NoPictures, out var error);
        var cut = CrosshairShare.ReadCode(code![..^6], NoPictures, out var cutError);

        Assert.Null(error);
        Assert.Equal("My cross", back!.Name);
        Assert.Equal(design, back.Design);
        Assert.Null(cut);
        Assert.Contains("damaged", cutError);
    }
}
