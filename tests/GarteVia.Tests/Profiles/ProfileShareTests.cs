/*
 * Round-trips a custom profile through its share code, checking that the name, the tweak ids and
 * only the relevant options come back, with no error.
 */
using GarteVia.Core.Profiles;

namespace GarteVia.Tests.Profiles;

public class ProfileShareTests
{
    [Fact]
    public void A_code_brings_back_the_name_the_tweaks_and_their_choices()
    {
        var profile = new CustomProfile("Evening", ["gen.game-mode-on", "net.nagle-off"],
            new Dictionary<string, string> { ["net.nagle-off"] = "all", ["not.carried"] = "x" }, DateTimeOffset.UnixEpoch);

        var shared = ProfileShare.Read(ProfileShare.ToCode(profile), out var error);

        Assert.Null(error);
        Assert.Equal("Evening", shared!.Name);
        Assert.Equal(profile.TweakIds, shared.TweakIds);
        Assert.Equal(new Dictionary<string, string> { ["net.nagle-off"] = "all" }, shared.Options);
    }
}
