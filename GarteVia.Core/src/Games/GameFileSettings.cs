/*
 * Reads and writes single values in a game's settings file, parsing its bytes as INI or key/value
 * cfg according to the game's format. Changes emits one change for each key that already exists.
 * Current reads a setting's first key, and OptionFor maps a raw value back to an option by
 * comparing in the setting's codec.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Games;

/// <summary>
/// ゲームの設定ファイル(INI 形式・cfg 形式)の値の出し入れ
/// </summary>
public static class GameFileSettings
{
    /// <summary>
    /// 選んだ値を書く <see cref="ChangeSpec"/>
    ///
    /// ファイルに既にあるキーだけを変える
    /// </summary>
    public static IReadOnlyList<ChangeSpec> Changes(GameFileGame game, WinPath file, byte[] bytes, IReadOnlyDictionary<string, string> choices)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(choices);

        var changes = new List<ChangeSpec>();
        // Format picks which parser runs, so at most one of ini and cfg is non-null; a format that
        // is neither leaves both null, and no changes come out.
        var ini = game.Format == GameFileFormat.Ini ? IniDocument.Parse(bytes) : null;
        var cfg = game.Format == GameFileFormat.KeyValues ? CfgDocument.Parse(bytes) : null;

        foreach (var (setting, v) in choices)
        {
            var s = game.Find(setting);
            // Ids the game doesn't define are skipped instead of failing.
            if (s is null) continue;

            foreach (var key in s.Keys)
            {
                if (ini is not null)
                {
                    // セクションの指定が無ければキーのあるセクションを使う
                    var section = s.Section ?? ini.SectionOf(key);
                    if (section is not null && ini.Get(section, key) is not null)
                    {
                        // The value is written through the codec, and every key of the setting
                        // gets that same value.
                        changes.Add(new IniKeyChange(file, section, key, IniCodecs.Format(s.Codec, v), s.Codec, game.ProcessNames, game.Name));
                        continue;
                    }
                }

                // ファイルに無いキー・書き換えられないキーは足さない
                if (cfg?.Get(key) is not null && cfg.IsEditable(key))
                    changes.Add(new CfgCvarChange(file, key, v, game.ProcessNames, game.Name));
            }
        }

        return changes;
    }

    /// <summary>現在値(無ければ null)</summary>
    public static string? Current(GameFileGame game, GameSetting setting, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(setting);

        // Keys must hold at least one entry, or this throws.
        var key = setting.Keys[0];
        if (game.Format == GameFileFormat.KeyValues)
            return CfgDocument.Parse(bytes).Get(key);

        var ini = IniDocument.Parse(bytes);
        var section = setting.Section ?? ini.SectionOf(key);
        return section is null ? null : ini.Get(section, key);
    }

    /// <summary>値に照合する選択肢(無ければ null)</summary>
    public static GameSettingOption? OptionFor(GameSetting setting, string? value)
    {
        ArgumentNullException.ThrowIfNull(setting);

        return value is null
            ? null
            : setting.Options.FirstOrDefault(o => IniCodecs.Same(setting.Codec, IniCodecs.Format(setting.Codec, o.Value), value.Trim().Trim('"')));
    }
}
