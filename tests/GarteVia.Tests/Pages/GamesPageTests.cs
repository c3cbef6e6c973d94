using System.Text;
using GarteVia.Core.Abstractions;
using GarteVia.Core.GameBoost;
using GarteVia.Core.Games;
using GarteVia.Core.Machine;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>My games and the FPS Limiter, on a PC with CS2 capped at 240 in its autoexec.cfg and NVIDIA's Global Max Frame
/// Rate at 141, on a 144 Hz monitor.</summary>
public class GamesPageTests
{
    private readonly GuiRig _rig = new(FrameCapTweaks.NvidiaMaxFrameRate, FrameCapTweaks.NvidiaVsyncOff, FrameCapTweaks.Cs2FpsMax);

    public GamesPageTests()
    {
        _rig.Machine.SetValue(RegistryPath.Parse(@"HKCU\Software\Valve\Steam", RegistryViewKind.Native64), "SteamPath", new RegistryValue.Str(@"D:\Steam"));
        const string cs2 = @"D:\Steam\steamapps\common\Counter-Strike Global Offensive\game\";
        _rig.Machine.Files.Files[WinPath.Parse(cs2 + @"bin\win64\cs2.exe")] = [];
        _rig.Machine.Files.Files[WinPath.Parse(cs2 + @"csgo\cfg\autoexec.cfg")] = Encoding.UTF8.GetBytes("fps_max 240\n");
        _rig.Machine.Drs[(null, NvidiaSettingIds.MaxFrameRate)] = 141;
        _rig.Machine.Screens.Add(new("Monitor", 2560, 1440, 144, true));
    }

    private async Task<FpsLimiterViewModel> LimiterAsync()
    {
        var shell = _rig.Shell();
        await shell.NavigateCommand.ExecuteAsync("fps-limiter");
        return (FpsLimiterViewModel)shell.CurrentPage!;
    }

    [Fact]
    public async Task My_games_shows_each_game_found_with_its_cap_saved_settings_and_boost()
    {
        _rig.Settings.Save(_rig.Settings.Load() with { GameSettingsSaved = new Dictionary<string, string> { [GameFileTweaks.Cs2.Id.Value] = "x" } });
        new GameBoostStore(_rig.Store, _rig.Paths).SaveSettings(new GameBoostSettings { AutoStart = true, AutoGame = "cs2" });
        var shell = _rig.Shell();

        await shell.NavigateCommand.ExecuteAsync("my-games");
        var page = (MyGamesViewModel)shell.CurrentPage!;

        var cs2 = Assert.Single(page.Games);
        Assert.Equal("Counter-Strike 2", cs2.Name);
        Assert.Equal([("FPS", "Not measured yet"), ("Game Settings", "Your settings are saved"), ("Frame cap", "240 FPS · CS2 (autoexec.cfg)"),
            ("Game Boost", "Starts when this game opens"), ("Launch options", "See which help, and which are myths")],
            cs2.Lines.Select(l => (l.Label, l.Value)));
        Assert.Equal("1 game found on this PC.", page.Status);
    }

    [Fact]
    public async Task The_NVIDIA_cap_reads_the_driver_and_shows_the_change_but_on_Free_cannot_be_set()
    {
        var limiter = await LimiterAsync();

        Assert.Equal("Global settings › Max Frame Rate: 141 FPS → 140 FPS", limiter.NvidiaPreview);
        Assert.True(limiter.ShowNvidiaControls);
        Assert.False(limiter.ApplyNvidiaCommand.CanExecute(null));
    }

    [Fact]
    public async Task Unlimited_lists_every_place_holding_a_cap_but_on_Free_cannot_remove_them()
    {
        var limiter = await LimiterAsync();

        limiter.SelectedPreset = limiter.Presets.Single(p => p.Preset == CapPreset.Unlimited);
        await limiter.WhenIdle();

        Assert.Equal(["NVIDIA (Global settings): Max Frame Rate and V-Sync off", "Counter-Strike 2: fps_max 0 (unlimited)"], limiter.UncapPlaces);
        Assert.False(limiter.RemoveEveryCapCommand.CanExecute(null));
    }
}
