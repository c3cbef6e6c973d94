namespace GarteVia.Core.Ai;

using System.Text;
using System.Text.RegularExpressions;
using GarteVia.Core.Tweaks;

/// <summary>
/// Strips the markdown the assistant was asked not to produce. A small model writes it back no
/// matter how firmly the prompt forbids it, and removing it leaves the sentence intact, while
/// the alternative is rendering “**3-5 min**” to a user.
///
/// The one markup the interface gives meaning to is a tweak name written as [[id]], which is
/// parsed here.
/// </summary>
public static partial class AiAnswerText
{
    /// <summary>The answer broken into plain text and the tweaks the assistant chose to name.</summary>
    public static IReadOnlyList<AiSegment> Parse(string answer, Func<TweakId, string> nameOf)
    {
        ArgumentNullException.ThrowIfNull(answer);
        ArgumentNullException.ThrowIfNull(nameOf);

        var text = Plain(answer);
        var segments = new List<AiSegment>();
        var buffer = new StringBuilder();
        var cursor = 0;

        foreach (Match match in Link().Matches(text))
        {
            // Text before this marker goes into the pending plain run; the cursor then skips past
            // the whole [[...]] so it is never copied.
            buffer.Append(text, cursor, match.Index - cursor);
            cursor = match.Index + match.Length;

            // The regex already trims spaces inside the brackets, so this Trim only guards the id
            // check against anything left over.
            var marker = match.Groups[1].Value.Trim();
            // A marker becomes a link only when the id parses and nameOf returns a non-empty
            // label; an empty label is treated as an unknown tweak.
            if (TweakId.TryParse(marker, out var tweak) && nameOf(tweak) is { Length: > 0 } label)
            {
                // Pending text is flushed first so segments stay in reading order, and no empty
                // text segment is ever emitted.
                if (buffer.Length > 0) { segments.Add(new AiSegment(buffer.ToString())); buffer.Clear(); }
                segments.Add(new AiSegment(label, tweak));
            }
            else
            {
                // An id that does not name a known tweak stays as plain text.
                buffer.Append(marker);
            }
        }

        // The tail after the last marker, or the whole text when there is no marker, goes into the
        // final plain segment.
        buffer.Append(text, cursor, text.Length - cursor);
        if (buffer.Length > 0) segments.Add(new AiSegment(buffer.ToString()));
        return segments;
    }

    /// <summary>
    /// Every tweak the reader could act on, in the order it was mentioned, without repeats.
    /// </summary>
    public static IReadOnlyList<TweakId> Links(IReadOnlyList<AiSegment> segments)
    {
        var links = new List<TweakId>();
        // Distinct keeps the first occurrence, so a tweak named twice is listed once, at its
        // earliest position.
        links.AddRange(segments.Where(s => s.Tweak is not null).Select(s => s.Tweak!.Value).Distinct());
        return links.AsReadOnly();
    }

    /// <summary>Markup in, plain text out.</summary>
    private static string Plain(string answer)
    {
        // Trailing spaces are trimmed per line so that a line holding only spaces counts as blank
        // below.
        var lines = answer.ReplaceLineEndings("\n").Trim().Split('\n')
            .Select(line => Heading().Replace(line, string.Empty))
            .Select(line => Bullet().Replace(line, "• "))
            .Select(line => line.Replace("**", string.Empty, StringComparison.Ordinal)
                                .Replace("__", string.Empty, StringComparison.Ordinal).TrimEnd());

        var text = new StringBuilder();
        var paragraph = false;
        foreach (var line in lines)
        {
            // A run of blank lines collapses to one paragraph break, and blank lines before any
            // text are dropped.
            if (line.Length == 0) { paragraph = text.Length > 0; continue; }
            if (text.Length > 0) text.Append(paragraph ? "\n\n" : "\n");
            text.Append(line);
            paragraph = false;
        }
        return text.ToString();
    }

    // Bounded so that a stray “[[” cannot swallow the rest of the answer.
    [GeneratedRegex(@"\[\[\s*([^\[\]]{1,80}?)\s*\]\]", RegexOptions.CultureInvariant)]
    private static partial Regex Link();

    /// <summary>
    /// Up to three leading spaces are allowed, so more deeply indented text keeps its # characters.
    /// </summary>
    [GeneratedRegex(@"^\s{0,3}#{1,6}\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Heading();

    /// <summary>
    /// Both - and * bullets become •, keeping list structure without markdown.
    /// </summary>
    [GeneratedRegex(@"^\s*[-*]\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Bullet();
}
