/*
 * Converts a game's chosen setting values to and from a JSON object of setting id to value;
 * reading keeps the whole set only when each id names a setting of the game and each value equals
 * one of its option values.
 */
using System.Text.Json;

namespace GarteVia.Core.Games;

/// <summary>
/// ゲームの設定の選択と、保存する選択肢の文字列との変換
/// </summary>
public static class GameFileChoices
{
    public static string ToOption(IReadOnlyDictionary<string, string> choices)
    {
        return JsonSerializer.Serialize(choices);
    }

    /// <summary>
    /// 選択肢の文字列を値の組に直す
    /// </summary>
    /// <remarks>
    /// 読めない文字列は null
    /// ゲームの設定・選択肢のどれかに無い値が 1 つでも混じっていたら null(選んでいない扱い)
    /// </remarks>
    public static IReadOnlyDictionary<string, string>? FromOption(GameFileGame game, string? option)
    {
        ArgumentNullException.ThrowIfNull(game);

        if (string.IsNullOrWhiteSpace(option))
            return null;

        try
        {
            var c = JsonSerializer.Deserialize<Dictionary<string, string>>(option);
            // A JSON null or an empty object also gives null, and one unknown id or value rejects
            // the whole set.
            return c is { Count: > 0 } && c.All(
                e => game.Find(e.Key)?.Options.Any(o => o.Value == e.Value) == true) ? c : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
