/*
 * Turns the raw argument list into a single action, and offers lookups that read option values and
 * flags from the same list. Parse matches the part of each token before any '=' against the table.
 * Tokens not in the table are skipped there and left for GetOption and HasFlag. Bad input comes
 * back as Help with a message rather than an exception; only a null list throws.
 */
namespace GarteVia.Core.Cli;

/// <summary>The parse itself, kept separate from the host so that it can be tested.</summary>
public static class CliParser
{
    private static readonly Dictionary<string, CliAction> Actions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["--help"] = CliAction.Help,
        ["-h"] = CliAction.Help,
        ["/?"] = CliAction.Help,
        ["--version"] = CliAction.Version,
        ["--scan"] = CliAction.Scan,
        ["--apply"] = CliAction.Apply,
        ["--revert-all"] = CliAction.RevertAll,
        ["--dry-run"] = CliAction.DryRun,
        ["--report"] = CliAction.Report,
        ["--list-tweaks"] = CliAction.ListTweaks,
        ["--list-profiles"] = CliAction.ListProfiles,
        ["--export-diagnostics"] = CliAction.ExportDiagnostics,
        ["--fps-cap"] = CliAction.FpsCap,
        ["--timer-test"] = CliAction.TimerTest
    };

    public static CliParseResult Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        if (args.Count == 0)
            return new CliParseResult(CliAction.Gui, args, null);

        // Every token is checked, values included, before any action is chosen.
        if (args.Any(a => a.StartsWith('@')))
            return new CliParseResult(CliAction.Help, args, "Response files (@file) are not supported.");

        CliAction? chosen = null;
        foreach (string raw in args)
        {
            string name = raw.Split('=', 2)[0]; // --fps-cap=240 is one token
            if (!Actions.TryGetValue(name, out CliAction action))
                continue; // values, and options handled elsewhere

            // --dry-run combines with exactly one action; everything else is one action.
            bool isDryRun = action == CliAction.DryRun;
            // A dry run that follows apply, revert-all or fps-cap is absorbed. In the reverse
            // order below, the real action replaces the dry run. So --dry-run --apply and --apply
            // --dry-run both give Apply.
            if (isDryRun && chosen is CliAction.Apply or CliAction.RevertAll or CliAction.FpsCap)
                continue;
            if (!isDryRun && chosen == CliAction.DryRun && action is CliAction.Apply or CliAction.RevertAll or CliAction.FpsCap)
            {
                chosen = action;
                continue;
            }
            // Repeating the same action is accepted, but --dry-run --scan ends up here and is
            // refused.
            if (chosen is not null && chosen != action)
                return new CliParseResult(CliAction.Help, args, "Only one action per run is allowed.");
            chosen = action;
        }

        // With no recognised action, the message quotes the first argument, whatever kind of token
        // it was.
        return chosen is null
            ? new CliParseResult(CliAction.Help, args, $"Unknown option '{args[0]}'. Run --help for usage.")
            : new CliParseResult(chosen.Value, args, null);
    }

    /// <summary>The value of an option, accepting both --opt=value and --opt value.</summary>
    public static string? GetOption(IReadOnlyList<string> args, string name)
    {
        ArgumentNullException.ThrowIfNull(args);
        for (int i = 0; i < args.Count; i++)
        {
            string[] split = args[i].Split('=', 2);
            if (!string.Equals(split[0], name, StringComparison.OrdinalIgnoreCase))
                continue;
            if (split.Length == 2) return split[1];
            // Only the first matching token counts. --fps-cap 240 gives 240, while --fps-cap --yes
            // gives null, and --fps-cap= gives an empty string.
            return i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : null;
        }
        return null;
    }

    /// <summary>True when a flag is present.</summary>
    public static bool HasFlag(IReadOnlyList<string> args, string name)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Only whole tokens match, so --yes=1 is not taken as --yes.
        return args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
    }
}
