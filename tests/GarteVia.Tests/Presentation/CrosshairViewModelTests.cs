/*
 * Tests the crosshair page over an in-memory data store, fake known folders and a fake desktop.
 * xUnit makes a new instance of the class for each test, so every test starts with an empty store.
 * Page builds the view model over a settings store and this build's licence. Saved reloads the
 * settings through a new SettingsStore over the same store, so the assertions see what was written
 * rather than the page's in-memory state. Share codes travel through the fake desktop's Copied
 * value, which the tests paste back into the page.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Licensing;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using GarteVia.Presentation.Upgrade;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

public class CrosshairViewModelTests
{
    private readonly MemoryAppDataStore _store = new();
    private readonly AppPaths _paths = new(new FakeKnownFolders());
    private readonly FakeDesktop _desktop = new(GamingDesktop.Facts);

    // As GuiComposition builds the page, on a PC without an overlay; a source build runs as Free.
    private CrosshairViewModel Page() =>
        new(new SettingsStore(_store, _paths), new LicencePlan(LicenceService.ForThisBuild(_store, _paths, TimeProvider.System)), null!)
        {
            // The image store and the shell are set in the initialiser, over the same _store and
            // _paths as the settings, so everything the page writes lands in one store.
            Images = new CrosshairImageStore(_store, _paths),
            Shell = _desktop,
        };

    /// <summary>
    /// A new SettingsStore reads from the shared store, so this shows only what the page actually
    /// saved; the ! expects that a crosshair section exists by then.
    /// </summary>
    private CrosshairSettings Saved() => new SettingsStore(_store, _paths).Load().Crosshair!;

    [Fact]
    public void A_copied_code_pasted_back_adds_the_crosshair_to_my_crosshairs()
    {
        var page = Page();

        // CopyCode writes the preset's share code to the fake desktop, and the next line pastes it
        // back into the page.
        page.CopyCode(page.Presets.Single(t => t.Id == "cross-dot"));
        page.PastedCode = _desktop.Copied;
        page.AddFromCodeCommand.Execute(null);

        var saved = Assert.Single(Saved().Saved);
        Assert.Equal("Cross + dot", saved.Name);
        Assert.Equal(CrosshairPresets.Find("cross-dot").Design, saved.Design);
        // The page's own list must hold the same id that was persisted, so the page and the store
        // agree.
        Assert.Equal(saved.Id, Assert.Single(page.Saved).Id);
    }

    [Fact]
    public void A_shortcut_key_the_show_hide_key_already_has_is_refused()
    {
        var page = Page();
        page.PickShortcutCrosshairCommand.Execute(page.Presets.Single(t => t.Id == "dot"));

        // The refused key sets KeyProblem and leaves the shortcut with no keys, so the saved
        // shortcut exists but is unbound.
        page.CaptureKey(0x77, false, false, false, false); // F8 shows and hides the crosshair
        Assert.Contains("already shows and hides", page.KeyProblem);
        Assert.Null(Saved().Shortcuts.Single().Keys);

        // A free key is saved under its name and ends capture, so no further key press is taken.
        page.CaptureKey(0x78, false, false, false, false); // F9 is free
        Assert.Equal("F9", Saved().Shortcuts.Single().Keys);
        Assert.False(page.IsCapturingKey);
    }

    [Fact]
    public void Deleting_a_crosshair_frees_its_shortcut_key_and_undo_gives_it_back()
    {
        var page = Page();
        page.CopyCode(page.Presets.Single(t => t.Id == "dot"));
        page.PastedCode = _desktop.Copied;
        page.AddFromCodeCommand.Execute(null);
        var mine = Assert.Single(page.Saved);
        page.PickShortcutCrosshairCommand.Execute(mine);
        page.CaptureKey(0x78, false, false, false, false); // F9

        // Deleting the crosshair must drop both its shortcut entry and the F9 binding; undo then
        // has to restore that same pairing for the same id.
        mine.DeleteCommand.Execute(null);
        Assert.DoesNotContain(Saved().Shortcuts, s => s.Crosshair == mine.Id || s.Keys == "F9");

        page.UndoDeleteCommand.Execute(null);
        Assert.Equal("F9", Saved().Shortcuts.Single(s => s.Crosshair == mine.Id).Keys);
    }
}
