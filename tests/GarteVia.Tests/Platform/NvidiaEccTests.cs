using GarteVia.Platform.Hardware;

namespace GarteVia.Tests.Platform;

public class NvidiaEccTests
{
    [Fact]
    public void Each_card_line_is_read_and_a_card_without_ecc_reads_as_unknown()
    {
        var cards = NvidiaEcc.Parse("0, GPU-1a, NVIDIA RTX A4000, Enabled, Disabled\r\n1, GPU-2b, NVIDIA GeForce RTX 4090, [N/A], [N/A]\r\n");

        Assert.Equal([("GPU-1a", "NVIDIA RTX A4000"), ("GPU-2b", "NVIDIA GeForce RTX 4090")], cards.Select(c => (c.Uuid, c.Name)));
        Assert.Equal([(true, false), (null, null)], cards.Select(c => (c.Current, c.Pending)));
    }
}
