/*
 * Checks that on the Free plan the profiles page is locked, and that its upgrade command opens the
 * shell's upgrade screen asking for the Plus tier.
 */
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Pages;

namespace GarteVia.Tests.Presentation;

public class PlanLockTests
{
    [Fact]
    public void A_locked_feature_on_Free_opens_the_upgrade_screen_at_its_plan()
    {
        var shell = new GuiRig().Shell();
        var profilesLock = shell.Pages.OfType<ProfilesViewModel>().Single().Lock;

        Assert.True(profilesLock.IsLocked);
        profilesLock.ShowUpgradeCommand.Execute(null);

        Assert.True(shell.UpgradeScreen!.IsOpen);
        Assert.Equal(TweakTier.Plus, shell.UpgradeScreen.Wanted);
    }
}
