using GarteVia.Platform.Updates;

namespace GarteVia.Tests.Platform;

public class UpdateFilesTests
{
    [Theory]
    [InlineData("1.8.0.0", "1.8.0")]
    [InlineData("1.8.0.3", "1.8.0.3")]
    [InlineData("1.9.0-pre.2+abc", "1.9.0-pre.2+abc")]
    [InlineData(" ", null)]
    public void A_files_product_version_reads_as_the_manifest_writes_it(string stamped, string? manifest)
    {
        Assert.Equal(manifest, UpdateFiles.Version(stamped));
    }
}
