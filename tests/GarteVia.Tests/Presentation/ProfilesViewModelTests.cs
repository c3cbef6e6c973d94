/*
 * On the Free plan, checks that the profiles page won't save a new profile, and that applying a
 * saved one raises an upgrade request for Plus without writing the registry value.
 */
using GarteVia.Core.Profiles;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Pages;

namespace GarteVia.Tests.Presentation;

public class ProfilesViewModelTests
{
    [Fact]
    public async Task On_Free_saving_is_locked_and_applying_a_saved_profile_asks_for_Plus_and_changes_nothing()
    {
        var tweak = GuiRig.Tweak("Alpha", Risk.Safe);
        var rig = new GuiRig(tweak);
        var saved = new CustomProfileStore(rig.Store, rig.Paths);
        // The profile is stored directly, without going through the locked save command, so the
        // page has something to list once it is shown.
        saved.Save("Evening", [tweak.Id.Value], null, rig.Time.GetUtcNow());
        var page = new ProfilesViewModel(rig.Engine, rig.Desktop, rig.Cards, saved, rig.Desktop, rig.Time, rig.Desktop);
        TweakTier? asked = null;
        // The card store's UpgradeRequested event records which tier the page asked for.
        rig.Cards.UpgradeRequested += (_, tier) => asked = tier;

        page.NewName = "Morning";
        Assert.False(page.SaveCurrentCommand.CanExecute(null));
        await page.OnShownAsync();
        // The saved list is read only after OnShownAsync has run.
        await Assert.Single(page.SavedProfiles).ApplyCommand.ExecuteAsync(null);

        Assert.Equal(TweakTier.Plus, asked);
        // The tweak would write 0 under the test key, so a null value proves nothing was written.
        Assert.Null(rig.Machine[GuiRig.Key, "Alpha"]);
    }
}
