/*
 * Describes a game whose settings sit in one plain file, so that a generic tweak can read and
 * write it without game-specific code. Settings are looked up by id, and FilesOn passes the Files
 * delegate the interactive user's profile only when the session identifies that user, returning no
 * paths otherwise.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Games;

/// <summary>
/// 設定ファイルが単純な形をしているゲーム
///
/// ここにあるときはタブ 1 枚 + <see cref="GameFileSettingsTweak"/> 1 つで足りる
/// 設定の種類や場所やフォーマットが他と違うゲームだけ専用にする
/// </summary>
public sealed class GameFileGame
{
    /// <summary>表示名</summary>
    public required string Name { get; init; }

    /// <summary>コンボの識別子</summary>
    public required TweakId Id { get; init; }

    /// <summary>作品名</summary>
    public required GameTitle Title { get; init; }

    /// <summary>設定ファイルのフォーマット</summary>
    public required GameFileFormat Format { get; init; }

    /// <summary>動作中は書かないゲームのプロセス名</summary>
    public required IReadOnlyList<string> ProcessNames { get; init; }

    /// <summary>
    /// 設定ファイルの場所(無ければ空)
    /// </summary>
    public required Func<IMachineReader, UserProfilePaths, IReadOnlyList<WinPath>> Files { get; init; }

    /// <summary>宣言する対象のファイルのパターン</summary>
    public required string FilePattern { get; init; }

    /// <summary>設定ファイル名</summary>
    public required string FileName { get; init; }

    /// <summary>設定</summary>
    public required IReadOnlyList<GameSetting> Settings { get; init; }

    /// <summary>画面に出す注意書き。null は無し</summary>
    public string? Caution { get; init; }

    /// <summary>識別名から設定を引く</summary>
    public GameSetting? Find(string id)
    {
        // The first match wins, so a repeated Id hides the later settings; an unknown id gives
        // null.
        return Settings.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>対話ユーザーの設定ファイル。ユーザーを特定できなければ空</summary>
    public IReadOnlyList<WinPath> FilesOn(IMachineReader machine, SystemInfo system)
    {
        // 対話ユーザーを特定できなければ決めつけない
        if (!system.Session.UserMismatch && machine.GameFiles.InteractiveUser is { } user)
            return Files(machine, user);

        // An empty list leaves callers with no files to read, so no changes are produced for an
        // unknown profile.
        return [];
    }
}
