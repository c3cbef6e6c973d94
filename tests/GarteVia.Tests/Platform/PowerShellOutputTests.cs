using GarteVia.Core.Actions;
using GarteVia.Platform.Network;
using GarteVia.Platform.Storage;

namespace GarteVia.Tests.Platform;

public class PowerShellOutputTests
{
    [Fact]
    public void Firewall_rules_are_read_from_a_wrapped_array_and_bad_output_reads_as_none()
    {
        var rules = FirewallRules.Parse("""[[{"name":"NETDIS-FDPHOST-In-UDP","displayName":"Network Discovery","profile":"Private","enabled":true},{"displayName":"no name"}]]""");

        var rule = Assert.Single(rules);
        Assert.Equal("NETDIS-FDPHOST-In-UDP", rule.Name);
        Assert.True(rule.Enabled);
        Assert.Empty(FirewallRules.Parse("not json"));
    }

    [Fact]
    public void Drives_without_a_letter_are_skipped_and_the_media_is_read()
    {
        var drives = DriveTools.Parse("""[{"letter":"C","label":"System","fileSystem":"NTFS","sizeBytes":512,"media":"SSD"},{"letter":"","media":"HDD"},{"letter":"D","media":"SCM"}]""");

        Assert.Equal(["C", "D"], drives.Select(d => d.Letter));
        Assert.Equal([DriveMedia.Ssd, DriveMedia.Unknown], drives.Select(d => d.Media));
    }
}
