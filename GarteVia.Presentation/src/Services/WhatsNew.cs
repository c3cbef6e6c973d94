using System.Reflection;
using System.Text.RegularExpressions;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Services;

/// <summary>One release's notes, the part the window shows: its version, its main heading, up to
/// as many bullets as fits.</summary>
/// <param name="Version">The release's heading, e.g. 0.15.9 - 2026-07-14.</param>
/// <param name="Heading">The release's main heading.</param>
/// <param name="Lines">Plain-text bullets.</param>
public sealed record WhatsNewInfo(string Version, string Heading, IReadOnlyList<string> Lines);

/// <summary>One headline for the home screen.</summary>
/// <param name="Title">The heading it came from.</param>
/// <param name="Text">Its first sentence.</param>
public sealed record WhatsNewHighlight(string Title, string Text);

/// <summary>
/// The app's own changelog, read out of CHANGELOG.md shipped inside the executable, so the
/// upgrade window can say what changed. No network, nothing silent.
/// </summary>
public static partial class WhatsNew
{
    /// <summary>The embedded changelog, or null if it isn't there.</summary>
    public static string? Embedded()
    {
        // The resource name must match exactly. A build without the embedded file gets null rather
        // than an exception.
        using var stream = typeof(WhatsNew).Assembly.GetManifestResourceStream("CHANGELOG.md");
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Builds the window content from the top release of a changelog's markdown.</summary>
    public static WhatsNewInfo? Parse(string? markdown, int maxLines = 6)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return null;
        }

        string? version = null;
        string? heading = null;
        var lines = new List<string>();
        // Line endings are normalised first, so a "\r" never ends up in a version or a bullet.
        foreach (var raw in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            if (raw.StartsWith("## ", StringComparison.Ordinal))
            {
                // The second "## " starts the previous release, which ends the top one.
                if (version is not null)
                {
                    break;
                }

                // "[0.15.9] - 2026-07-14" loses its link.
                version = Plain(raw[3..]);
            }
            else if (version is not null)
            {
                if (raw.StartsWith("### ", StringComparison.Ordinal))
                {
                    // Only the first "### " section of the release is shown. A second heading ends
                    // the read.
                    if (heading is not null)
                    {
                        break;
                    }

                    heading = Plain(raw[4..]);
                }
                else if (heading is not null && raw.StartsWith("- ", StringComparison.Ordinal) && lines.Count < maxLines)
                {
                    lines.Add(Shorten(Plain(raw[2..]), 180));
                }
            }
        }

        // Without any "## " line there is nothing to show. A release without a "### " gets the
        // fallback heading, untranslated here.
        return version is null ? null : new WhatsNewInfo(version, heading ?? "Changes", lines);
    }

    /// <summary>
    /// Up to <paramref name="count"/> short headlines for the app's home screen, read out of the
    /// same changelog as the window: the first bullet under each "### " heading of the top
    /// release, cut to its first sentence, translated and shortened.
    /// </summary>
    public static IReadOnlyList<WhatsNewHighlight> Highlights(string? markdown, int count = 3, int maxText = 120)
    {
        var results = new List<WhatsNewHighlight>();
        // Translation happens before shortening, so maxText counts the translated text.
        foreach (var (title, text) in EnglishHighlights(markdown, count))
        {
            results.Add(new WhatsNewHighlight(
                Loc.T(title),
                Shorten(Loc.T(text), maxText)));
        }

        return results;
    }

    /// <summary>The English title and text of each highlight, flattened.</summary>
    public static IReadOnlyList<string> HighlightTexts(string? markdown, int count = 3)
    {
        var results = new List<string>();
        foreach (var (title, text) in EnglishHighlights(markdown, count))
        {
            results.Add(title);
            results.Add(text);
        }

        return results;
    }

    private static List<(string Title, string Text)> EnglishHighlights(string? markdown, int count)
    {
        var results = new List<(string Title, string Text)>();
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return results;
        }

        var inRelease = false;
        string? pending = null;
        foreach (var raw in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            if (raw.StartsWith("## ", StringComparison.Ordinal))
            {
                if (inRelease)
                {
                    break;
                }

                inRelease = true;
            }
            else if (inRelease)
            {
                if (raw.StartsWith("### ", StringComparison.Ordinal))
                {
                    pending = Plain(raw[4..]);
                }
                else if (pending is not null && raw.StartsWith("- ", StringComparison.Ordinal))
                {
                    // Clearing pending keeps one highlight per heading: later bullets under the
                    // same "### " are skipped.
                    results.Add((pending, FirstSentence(Plain(raw[2..]))));
                    pending = null;
                    if (results.Count == count)
                    {
                        break;
                    }
                }
            }
        }

        return results;
    }

    /// <summary>The first sentence. A lead-in that ended with a colon becomes a statement,
    /// because the sentence it introduced was cut off.</summary>
    private static string FirstSentence(string text)
    {
        // A ". " in the first 20 characters is ignored and the whole text is kept. With the stop
        // at index 30, the first 31 characters are kept, ending in the full stop.
        var stop = text.IndexOf(". ", StringComparison.Ordinal);
        var s = stop > 20 ? text[..(stop + 1)] : text;
        // "Faster scans:" becomes "Faster scans.".
        return s.EndsWith(':') ? s[..^1].TrimEnd() + "." : s;
    }

    /// <summary>Strips the markdown the changelog headings carry.</summary>
    public static string Plain(string text) =>
        Link().Replace(text, "$1").Replace("**", string.Empty, StringComparison.Ordinal).Replace("`", string.Empty, StringComparison.Ordinal).Trim();

    private static string Shorten(string text, int max)
    {
        if (text.Length <= max)
        {
            return text;
        }

        // For max 180, the last space at index 179 or before is found. If it lies at 40 or
        // earlier, the text is cut hard at 179 characters. Either way the ellipsis keeps the
        // result within max.
        var cut = text.LastIndexOf(' ', max - 1);
        return text[..(cut > 40 ? cut : max - 1)] + "…";
    }

    [GeneratedRegex(@"\[([^\]]+)\]\([^)]+\)", RegexOptions.CultureInvariant)]
    private static partial Regex Link();
}
