/*
 * Each test seeds a saved boost state in the rig's store (and, for the watch test, the boost
 * settings), then builds the page over a FakeRunningApps holding one running game. The assertions
 * read the page, the fake's reopened list and the store.
 */
using GarteVia.Core.GameBoost;
using GarteVia.Presentation.Pages;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>Game Boost is Premium: on Free it never starts, and a boost left on from an earlier plan always ends.</summary>
public class GameBoostPageTests
{
    private const string Game = @"C:\Games\Arena\arena.exe";
    private readonly GuiRig _rig = new();
    /// <summary>
    /// Process 7 at the Game path is the game the automatic boost watches.
    /// </summary>
    private readonly FakeRunningApps _apps = new(new RunningApp(7, "arena", "Arena", Game));

    /// <summary>
    /// A new store over the rig's data on each read, so it sees what the page saved.
    /// </summary>
    private GameBoostStore Store => new(_rig.Store, _rig.Paths);

    private GameBoostViewModel Page() => _rig.Shell(s => s with { RunningApps = _apps }).GameBoost!;

    [Fact]
    public async Task Ending_a_boost_left_on_reopens_what_it_closed_and_Free_cannot_start_another()
    {
        // The saved state lists one program the boost closed. Ending the boost must reopen it
        // through the fake and clear the state.
        Store.Save(new GameBoostState(DateTimeOffset.UtcNow, [], [@"C:\Apps\chat.exe"], false));
        var boost = Page();

        await boost.OnShownAsync();
        Assert.True(boost.IsOn);
        await boost.EndCommand.ExecuteAsync(null);

        Assert.Equal([@"C:\Apps\chat.exe"], _apps.Reopened);
        Assert.Equal("Game Boost is off. Everything it changed is back.", boost.Status);
        Assert.Null(Store.Load());
        Assert.True(boost.Lock.IsLocked);
        Assert.False(boost.StartCommand.CanExecute(null));
    }

    [Fact]
    public async Task The_watch_ends_an_automatic_boost_once_its_game_closes_and_on_Free_starts_none_when_it_reopens()
    {
        // The settings and the saved state name the same game: custom: followed by its path.
        Store.SaveSettings(new GameBoostSettings { AutoStart = true, AutoGame = "custom:" + Game });
        Store.Save(new GameBoostState(DateTimeOffset.UtcNow, [], [], false, "custom:" + Game));
        var boost = Page();
        await boost.OnShownAsync();

        await boost.CheckGameAsync();
        Assert.True(boost.IsOn);

        var game = _apps.Running.Single();
        // Clearing Running makes the fake report the game as closed.
        _apps.Running.Clear();
        await boost.CheckGameAsync();
        Assert.False(boost.IsOn);
        Assert.EndsWith("closed, so Game Boost ended. Everything it changed is back.", boost.Status);

        _apps.Running.Add(game);
        await boost.CheckGameAsync();
        Assert.False(boost.IsOn);
        Assert.Null(Store.Load());
    }
}
