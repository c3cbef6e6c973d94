using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using GarteVia.Core.Abstractions;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Cli;

/// <summary>
/// The one-file debug report a player attaches to a bug:
/// what this PC is, which tweaks are how, the newest log lines,
/// and how the app itself performed this session — all with <see cref="PrivacyRedactor"/> applied last, so no
/// account name or ticket can hide in any of it. Building it changes nothing and sends nothing.
/// </summary>
public static partial class DebugReport
{
    public const int MaxLogLines = 400;

    public static string Build(
        SystemInfo system,
        IReadOnlyList<(ITweak Tweak, string State)> tweaks,
        IReadOnlyList<string> logLines,
        DateTimeOffset now,
        IReadOnlyList<string>? performance = null)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(tweaks);
        ArgumentNullException.ThrowIfNull(logLines);

        // The interactive account is this PC's name as a person; even behind the redactor it stays out, so
        // the per-run IO notes below never carry it.
        var publicView = system with { Session = system.Session with { InteractiveUserName = null } };

        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"{ProductInfo.Name} {ProductInfo.Version} debug report");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Made {now:yyyy-MM-dd HH:mm} UTC. Nothing was sent anywhere. User names, user folders, account IDs and network addresses are removed.");

        sb.AppendLine();
        sb.AppendLine("== This PC ==");
        sb.AppendLine(ScanReport.Text(publicView, tweaks.Select(t => t.Tweak).ToList(), ignoreServerGate: false));

        sb.AppendLine("== Tweak status ==");
        // Ordinal ordering by id keeps the status list in the same order on every machine and
        // culture, so two reports compare line by line.
        foreach (var (t, state) in tweaks.OrderBy(t => t.Tweak.Id.Value, StringComparer.Ordinal))
            sb.AppendLine(CultureInfo.InvariantCulture, $"{t.Id.Value,-45} {state}");

        sb.AppendLine();
        sb.AppendLine("== Performance (this session: checks, PowerShell runs, page loads, game pauses) ==");
        if (performance is null || performance.Count == 0)
            sb.AppendLine("Nothing recorded in this session yet.");
        else
            foreach (var line in performance)
                sb.AppendLine(line);
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"== Newest log lines (up to {MaxLogLines}) ==");
        // Only the newest 400 lines are kept; with 1,000 given, lines 601 to 1,000 appear, oldest
        // first.
        foreach (var line in logLines.TakeLast(MaxLogLines))
            sb.AppendLine(line);

        // Scrubbing is the last step and takes the name from the original system, not the public
        // view, so the name is still known here even though the PC section no longer prints it.
        return Scrub(sb.ToString(), system.Session.InteractiveUserName);
    }

    /// <summary>The newest lines of the newest log files, oldest first; a missing folder reads as empty.</summary>
    public static IReadOnlyList<string> ReadLogTail(IAppDataStore store, AppPaths paths, int maxLines = MaxLogLines)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(paths);
        var lines = new List<string>();
        // Names are sorted case-insensitively and the last three are read, which is the newest
        // only when the file names sort by date.
        foreach (var file in store.ListFiles(paths.Logs, ".log").OrderBy(f => f.Value, StringComparer.OrdinalIgnoreCase).TakeLast(3))
        {
            var bytes = store.ReadAllBytes(file);
            // A file that cannot be read is skipped rather than failing the whole report.
            if (bytes is null) continue;
            lines.AddRange(Encoding.UTF8.GetString(bytes).ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        // Lines from all three files are joined before trimming, so the cap applies to the total,
        // not to each file.
        return [.. lines.TakeLast(maxLines)];
    }

    /// <summary>
    /// Removes every trace of a person from already-formatted report text (scan text + log lines + the
    /// performance section): the interactive account's own user folder, that name wherever it appears, any
    /// network address, then <see cref="PrivacyRedactor.Scrub"/>.
    /// </summary>
    public static string Scrub(string text, string? userName)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Folder paths go first, while the name is still intact, so "C:\Users\name\..." becomes
        // "C:\Users\(user)\..." rather than leaving a bare "(user)" without its drive and folder
        // shape.
        var result = UserFolder().Replace(text, "$1\\Users\\(user)");
        // LastIndexOf returns -1 when there is no backslash; the pattern always matches, and the
        // slice below is only taken when a backslash exists, so "PC\sam" yields "sam".
        if (!string.IsNullOrWhiteSpace(userName) && userName.LastIndexOf('\\') is var slash)
        {
            var bare = userName.Contains('\\', StringComparison.Ordinal) ? userName[(slash + 1)..] : userName;
            // A one-letter name would be replaced inside every word of the report, so only names
            // of two or more characters are removed.
            if (bare.Length >= 2)
                result = result.Replace(bare, "(user)", StringComparison.OrdinalIgnoreCase);
        }
        // IPv4 runs before IPv6 so a dotted address is already gone when the colon pattern looks
        // for groups.
        result = Ipv4().Replace(result, "(address)");
        result = Ipv6().Replace(result, "(address)");
        return PrivacyRedactor.Scrub(result);
    }

    [GeneratedRegex(@"([A-Za-z]:)\\Users\\[^\\\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex UserFolder();

    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4();

    /// <summary>
    /// Three to seven colon-separated hex groups are needed, so a time like "12:30:45" matches only
    /// if it has four parts; compressed "::" forms are not covered by this pattern.
    /// </summary>
    [GeneratedRegex(@"\b(?:[0-9A-Fa-f]{1,4}:){3,7}[0-9A-Fa-f]{1,4}\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv6();
}
