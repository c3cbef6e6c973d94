using GarteVia.Core.Localization;

using static GarteVia.Core.Localization.Loc;

namespace GarteVia.Presentation.Cards;

/// <summary>Capitalises headings the way they read in English: small words like "the" and "in", abbreviations and
/// units like "MHz" or "USB", keep their shape. Every language but English appears exactly as its catalogue says.</summary>
public static class TitleCase
{
    private static readonly HashSet<string> Joining = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "as", "at", "but", "by", "for", "from", "in", "into",
        "nor", "of", "or", "per", "the", "to", "via", "vs", "with",
    };

    // Units keep their shape: "ms", "MHz", "GB".
    private static readonly HashSet<string> Units = new(StringComparer.Ordinal)
    {
        "ms", "s", "Hz", "kHz", "MHz", "GHz", "KB", "MB", "GB", "TB", "Mbps",
    };

    public static string Apply(string text)
    {
        // Titling rules apply only to English; other languages and blank input come back as they
        // are, with null turned into an empty string.
        if (string.IsNullOrWhiteSpace(text) || Language != AppLanguages.English)
        {
            return text ?? string.Empty;
        }
        var words = text.Split(' ');
        for (var w = 0; w < words.Length; w++)
        {
            // Each part of a hyphenated word is handled as its own word, so "low-latency" becomes
            // "Low-Latency".
            var parts = words[w].Split('-');
            for (var p = 0; p < parts.Length; p++)
            {
                // The first part of the first word always gets a capital; every part of the last
                // word counts as last, so a small word ending a heading is capitalised too.
                parts[p] = Word(parts[p], first: w == 0 && p == 0, last: w == words.Length - 1);
            }
            words[w] = string.Join('-', parts);
        }
        return string.Join(' ', words);
    }

    private static string Word(string part, bool first, bool last)
    {
        // Punctuation before the word ("(HD"), not after it.
        var lead = 0;
        while (lead < part.Length && !char.IsLetterOrDigit(part[lead]))
        {
            lead++;
        }
        var core = part[lead..];
        // Left untouched: pure punctuation, words with a capital after their first letter such as
        // "USB" or "NVIDIA", anything holding a digit, and units even when followed by ")", "," or
        // ".".
        if (core.Length == 0 || core.Skip(1).Any(char.IsUpper) || core.Any(char.IsDigit) || Units.Contains(core.TrimEnd(')', ',', '.')))
        {
            return part;
        }
        var letters = new string(core.TakeWhile(char.IsLetter).ToArray());
        // A small word stays lower case only when it sits mid-heading, has no leading punctuation
        // and has nothing after its letters, so "(the" or "and," still gets a capital.
        if (!first && !last && lead == 0 && Joining.Contains(letters) && letters.Length == core.Length)
        {
            return part;
        }
        // Only the first letter after any leading punctuation changes; "(hd" becomes "(Hd" and the
        // rest keeps its case.
        return part[..lead] + char.ToUpperInvariant(core[0]) + core[1..];
    }
}
