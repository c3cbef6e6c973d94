using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Games;

/// <summary>
/// ゲーム設定の値の選択肢
/// </summary>
/// <param name="Label">表示名。数字で始まるなら値そのもの</param>
/// <param name="Value">ファイルに書く値</param>
public sealed record GameSettingOption(string Label, string Value)
{
    /// <summary>翻訳ファイルから引く表示名か(値そのものなら false)</summary>
    public bool IsTranslated => !char.IsAsciiDigit(Label[0]);

    /// <summary>
    /// 表示名
    /// </summary>
    /// <remarks>
    /// 翻訳された表示名は、呼んだ時点の言語で表す
    /// </remarks>
    public string Display => IsTranslated ? Localization.Loc.T(Label) : Label;
}

/// <summary>
/// ゲームの 1 つの設定
/// 1 つの設定が複数のキーを動かせる
/// 読み取りは <see cref="Keys"/> の先頭を正本とし、書くときは全てのキーに同じ値を出す
/// </summary>
/// <param name="Id">設定の識別名</param>
/// <param name="Label">画面に出す名前</param>
/// <param name="Keys">動かすキー。先頭が読み取りの正本</param>
/// <param name="Options">選択肢</param>
/// <param name="Codec">値をどう表すか</param>
/// <param name="Section">セクション名。null はキーのあるセクションを探す</param>
/// <param name="Recommend">推奨値(現在の <see cref="SystemInfo"/> から導出)。null は推奨なし</param>
/// <param name="Note">免責文・注意書き</param>
/// <param name="IsFrameCap">フレームレート上限の設定か</param>
public sealed record GameSetting(string Id, string Label, IReadOnlyList<string> Keys,
                                 IReadOnlyList<GameSettingOption> Options,
                                 IniCodec Codec = IniCodec.Text, string? Section = null,
                                 Func<SystemInfo, string?>? Recommend = null,
                                 string? Note = null, bool IsFrameCap = false);
