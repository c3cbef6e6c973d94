/*
 * Exposes a simple-file game as a declarative tweak. The option string carries the chosen values
 * as JSON, and the declared target is the game's file pattern in upper case. Describing the tweak
 * reads each settings file of the interactive user and collects the key changes for that file.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Games;

/// <summary>
/// 設定ファイルが単純な形をしているゲームの微調整
///
/// タブ 1 枚 + このクラス 1 つで足りるのはここにあるとき
/// 設定の種類・場所・フォーマットが他と違うゲームは専用にする
/// </summary>
public sealed class GameFileSettingsTweak : DeclarativeTweak
{
    readonly TweakChoice _choice;

    public GameFileSettingsTweak(GameFileGame game)
    {
        ArgumentNullException.ThrowIfNull(game);

        Game = game;
        // The choice accepts an option string only when it decodes to values the game knows.
        _choice = new(game.Name + " settings", [], true, o => GameFileChoices.FromOption(game, o) is not null);
    }

    public GameFileGame Game { get; }

    public override TweakChoice? Choice => _choice;

    public override IReadOnlyList<TargetPattern> DeclaredTargets => [new(Game.FilePattern.ToUpperInvariant())];

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        var choices = GameFileChoices.FromOption(Game, context.Option);
        // Nothing is described while any of the game's processes runs or when the option doesn't
        // decode, so the file is left untouched.
        if (choices is null || context.Machine.GameFiles.AnyProcessRunning(Game.ProcessNames))
            return [];

        var result = new List<ChangeSpec>();
        // 読めたファイルだけ変更を出す
        foreach (var file in Game.FilesOn(context.Machine, context.System))
        {
            var bytes = context.Machine.GameFiles.ReadAllBytes(file);
            if (bytes != null)
                result.AddRange(GameFileSettings.Changes(Game, file, bytes, choices));
        }

        return result;
    }
}
