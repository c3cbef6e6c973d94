using System.Globalization;
using System.Linq;
using System.Text;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Cards;

namespace GarteVia.Presentation.Pages;

/// <summary>
/// One search result: a tweak card that's offered, or the "why mine isn't
/// here" entry that was matched. Exactly one of the two is set.
/// </summary>
public sealed record SearchHit(TweakCardViewModel? Card, NeverIncludeItem? NotIncluded);

/// <summary>
/// Search over the tweak catalogue, safety note included. Tweaks are found by
/// name, by the words people use for the thing ("memory", "mouse") and by what
/// the change does; the comments are found by the tweak they are about and by
/// the wording the user saw.
/// </summary>
public static class TweakSearch
{
    /// <summary>
    /// Results for the query, best first: names that start with it, names that
    /// contain it, then the descriptions. Case and accents don't matter.
    /// </summary>
    public static IReadOnlyList<SearchHit> Find(
        string query, IEnumerable<TweakCardViewModel> cards, int max = 20)
    {
        // A null query counts as empty, and whitespace-only queries fold to empty too, so both
        // return no hits.
        var q = Fold(query ?? string.Empty);
        if (q.Length == 0) return Array.Empty<SearchHit>();

        // Rank 4 means no match at all; ties within a rank sort by displayed name in the current
        // culture.
        var tweaks = cards
            .Select(c => (Card: c, Rank: Rank(q, c)))
            .Where(x => x.Rank < 4)
            .OrderBy(x => x.Rank).ThenBy(x => x.Card.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new SearchHit(x.Card, null));

        // Excluded items match on both the translated and the English wording, so a query in
        // either language finds them.
        var comments = NeverInclude.Items
            .Where(i => Fold(Loc.T(i.Item)).Contains(q, StringComparison.Ordinal)
                     || Fold(i.Item).Contains(q, StringComparison.Ordinal))
            .Select(i => new SearchHit(null, i));

        // Tweaks always come before excluded items, so max is filled by tweaks first; with 20
        // tweak hits no excluded item is shown.
        return tweaks.Concat(comments).Take(max).ToList();
    }

    /// <summary>Whether the card answers the query — the in-window filter, which shows every result.</summary>
    public static bool Matches(string foldedQuery, TweakCardViewModel card) =>
        foldedQuery.Length == 0 || Rank(foldedQuery, card) < 4;

    /// <summary>
    /// Lower is better: 0 name prefix, 1 name substring, 2 keyword or untranslated name, 3 short
    /// description, 4 none.
    /// </summary>
    private static int Rank(string q, TweakCardViewModel c)
    {
        var name = Fold(c.Name);
        if (name.StartsWith(q, StringComparison.Ordinal)) return 0;
        if (name.Contains(q, StringComparison.Ordinal))   return 1;
        if (c.Tweak.Keywords.Any(k => Fold(k).Contains(q, StringComparison.Ordinal))
            || Fold(c.Tweak.Name).Contains(q, StringComparison.Ordinal))
            return 2;
        if (Fold(c.ShortDescription).Contains(q, StringComparison.Ordinal)) return 3;
        return 4;
    }

    /// <summary>Lower-case with accents stripped, so "Ecrire" finds "Écrire".</summary>
    public static string Fold(string s)
    {
        // FormD splits accented letters into base plus combining mark, so dropping NonSpacingMark
        // leaves "e" for "é".
        var d = s.Trim().Normalize(NormalizationForm.FormD);
        var b = new StringBuilder(d.Length);
        foreach (var ch in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            b.Append(char.ToLowerInvariant(ch));
        }
        return b.ToString();
    }
}
