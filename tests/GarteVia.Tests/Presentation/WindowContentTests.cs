/*
 * Checks what the window shows from its own content: the command palette's setting results, the
 * wallpaper that start-up writes to disk, and the changelog on the home page. In the wallpaper
 * test, StoreFiles points the fake machine's game files at the app data store, so the tweak's
 * checks can read back a file written at start-up.
 */
using GarteVia.Core;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Machine;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;

namespace GarteVia.Tests.Presentation;

/// <summary>What the window shows from what it holds: the palette's settings, the shipped wallpapers and changelog.</summary>
public class WindowContentTests
{
    [Fact]
    public async Task The_palette_finds_a_setting_and_opens_the_settings_page()
    {
        var shell = new GuiRig().Shell();

        // Searching for theme gives exactly one setting row, and running it navigates to the
        // settings page.
        shell.Palette.Open("theme");
        var row = Assert.Single(shell.Palette.Results, r => r.Kind == PaletteKind.Setting);
        await shell.Palette.RunAsync(row);

        Assert.Equal("Theme", row.Title);
        Assert.Equal("settings", shell.CurrentPage?.Key);
    }

    [Fact]
    public async Task The_wallpaper_can_apply_once_start_up_has_put_its_picture_on_disk()
    {
        var rig = new GuiRig();
        rig.Machine.GameFiles = new StoreFiles(rig.Store);
        var shell = rig.Shell();
        // The context carries the nebula option and the app data root, which is where the
        // wallpaper file is looked for.
        var context = new TweakContext(rig.Desktop.Current!, rig.Machine, "nebula", AppData: rig.Paths.Root);
        // Before start-up there is no picture on disk, so WhyNot returns a reason not to apply.
        Assert.NotNull(WallpaperTweak.WhyNot(context));

        await shell.StartAsync();
        shell.Shutdown();

        Assert.Null(WallpaperTweak.WhyNot(context));
        var picture = AppPaths.WallpaperFile(rig.Paths.Root, "nebula");
        Assert.Equal([0xFF, 0xD8], rig.Store.Files[picture][..2]);
        // The tweak's planned change sets the Wallpaper registry value to the exact path of the
        // file start-up wrote.
        Assert.Contains(await QolTweaks.Wallpaper.DescribeChangesAsync(context, default),
            c => c is RegistryValueChange { ValueName: "Wallpaper", Desired: RegistryValue.Str { Value: var path } } && path == picture.Value);
    }

    [Fact]
    public void Home_shows_this_version_from_the_embedded_changelog()
    {
        var home = new GuiRig().Shell().Pages.OfType<DashboardViewModel>().Single();

        Assert.Equal(ProductInfo.Version, home.WhatsNew?.Version);
        Assert.True(home.HasWhatsNew);
        Assert.NotEmpty(home.WhatsNewCards);
    }

    /// <summary>The machine's files are the app data store, as on a PC where both are the disk.</summary>
    private sealed class StoreFiles(MemoryAppDataStore store) : IGameFileReader
    {
        public UserProfilePaths InteractiveUser => throw new NotSupportedException();
        public byte[]? ReadAllBytes(WinPath file) => store.Files[file];
        public bool FileExists(WinPath file) => store.Exists(file);
        /// <summary>
        /// No process ever counts as running, so no check is held back by a running game.
        /// </summary>
        public bool AnyProcessRunning(IReadOnlyList<string> processNames) => false;
    }
}
