/*
 * Drives the Backups page. The Applied helper leaves one tweak applied from its card, so there is
 * a session to report, restore and delete. Other tests cover a fix with its undo, and the plan
 * lock on network repair. Saved files go to the rig's fake desktop, and the registry is the rig's
 * in-memory machine.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

public class BackupsPageTests
{
    /// <summary>A rig whose one tweak, HudScale, was applied from its card over the value 1.</summary>
    private static async Task<GuiRig> Applied()
    {
        var rig = new GuiRig(GuiRig.Tweak("HudScale", Risk.Safe));
        rig.Machine.SetValue(GuiRig.Key, "HudScale", new RegistryValue.DWord(1));
        // The refresh comes first, so Cards holds the tweak's card to toggle.
        await rig.Cards.RefreshAsync();
        await rig.Cards.Cards.Single().ToggleCommand.ExecuteAsync(null);
        return rig;
    }

    [Fact]
    public async Task The_change_report_is_saved_as_text_and_as_a_web_page()
    {
        var rig = await Applied();
        var page = rig.Shell().Pages.OfType<BackupsViewModel>().Single();

        await page.ExportTextCommand.ExecuteAsync(null);
        // The file name must be the report prefix, eight digits, a dash and four digits, and the
        // report must mention the tweak.
        Assert.Matches(@"^gartevia-report-\d{8}-\d{4}\.txt$", rig.Desktop.Saved?.Name);
        Assert.Contains("HudScale", rig.Desktop.Saved?.Content);

        await page.ExportHtmlCommand.ExecuteAsync(null);
        Assert.EndsWith(".html", rig.Desktop.Saved?.Name);
        Assert.StartsWith("<!doctype html>", rig.Desktop.Saved?.Content);
        Assert.Contains("HudScale", rig.Desktop.Saved?.Content);
    }

    [Fact]
    public async Task A_backup_session_is_restored_then_deleted()
    {
        var rig = await Applied();
        // The dialog fake answers Primary, which accepts the restore confirmation.
        var library = rig.Shell(s => s with { Dialogs = new FakeDialogs(new DialogOutcome(DialogButton.Primary)) })
            .Pages.OfType<BackupsViewModel>().Single().Library;
        // RefreshAsync loads the backup sessions into Rows before any command runs.
        await library.RefreshAsync();

        await library.RestoreCommand.ExecuteAsync(library.Rows.Single());
        // Restoring puts HudScale back at 1, the value it held before the apply.
        Assert.Equal(new RegistryValue.DWord(1), rig.Machine[GuiRig.Key, "HudScale"]);
        Assert.Equal("Every change in that backup was undone.", library.Status);

        // Delete acts only on selected rows, so the row is ticked first.
        library.Rows.Single().IsSelected = true;
        await library.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Empty(library.Rows);
        Assert.Equal("Deleted 1 of 1.", library.Status);
    }

    [Fact]
    public async Task A_fix_puts_the_Windows_default_back_and_its_undo_the_value_before()
    {
        var bthserv = RegistryPath.Parse(@"HKLM\SYSTEM\CurrentControlSet\Services\bthserv", RegistryViewKind.Native64);
        var rig = new GuiRig(FixTweaks.Bluetooth);
        rig.Machine.SetValue(bthserv, "Start", new RegistryValue.DWord(4));
        var shell = rig.Shell();
        await shell.StartAsync();
        // The fix row is read after StartAsync, with the seeded service's Start at 4.
        var fix = shell.Pages.OfType<BackupsViewModel>().Single().Fixes.Rows.Single();

        await fix.FixCommand.ExecuteAsync(null);
        Assert.Equal(new RegistryValue.DWord(3), rig.Machine[bthserv, "Start"]);
        Assert.Equal("Fixed. Restart Windows to finish.", fix.Status);

        await fix.UndoCommand.ExecuteAsync(null);
        Assert.Equal(new RegistryValue.DWord(4), rig.Machine[bthserv, "Start"]);
        Assert.Equal("Undone: the values from before the fix are back.", fix.Status);
        shell.Shutdown();
    }

    [Fact]
    public async Task Network_repair_is_locked_on_Free_and_the_engine_refuses_it_even_if_pressed()
    {
        // A bare GuiRig runs on Free, so the repair tool is locked.
        var repair = new GuiRig().Shell().Pages.OfType<BackupsViewModel>().Single().Fixes.NetworkRepair;

        Assert.True(repair.Lock.IsLocked);
        Assert.False(repair.RunCommand.CanExecute(null));
        // The command is run directly even though CanExecute is false. This shows the engine
        // itself refuses the repair and reports the plan needed.
        await repair.RunCommand.ExecuteAsync(null);
        Assert.Equal("Needs Plus (this PC has Free).", repair.Result);
    }
}
