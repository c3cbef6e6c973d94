/*
 * Routes a parsed command line to a command and turns the result into a process exit code from
 * Codes, with all messages going to the host's Out or Error writers. Read-only commands run here:
 * version, help, scan, tweak and profile lists, the timer test and the diagnostics export. Apply,
 * dry run, revert all, report and FPS cap go to a CliWriteCommands built from the engine factory.
 * Each dependency is an optional constructor argument. A command whose dependency is null prints
 * that it isn't available and returns UnknownError instead of throwing.
 */
using System.Globalization;
using GarteVia.Core.Licensing;
using GarteVia.Core.Machine;
using GarteVia.Core.Profiles;
using GarteVia.Core.Scripting;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Timing;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Cli;

/// <summary>
/// Runs the command-line interface.
/// </summary>
public sealed class CliApplication
{
    /// <summary>
    /// Source of the machine read; when null, both --scan and --export-diagnostics report that they
    /// aren't available.
    /// </summary>
    private readonly ISystemFactsSource? facts;
    private readonly IReadOnlyList<ITweak> _tweaks;
    /// <summary>
    /// Only used to take the network snapshot for the diagnostics bundle; when null the snapshot is
    /// skipped without a note.
    /// </summary>
    private readonly IPowerShellRunner? powerShell;
    /// <summary>
    /// Only used to list power plans for the diagnostics bundle; when null the plans are left out
    /// without a note.
    /// </summary>
    private readonly IPowerReader? power;
    /// <summary>
    /// Needed by all five write commands and by the timer test, which takes its timer and sleep
    /// probe from it.
    /// </summary>
    private readonly ICliEngineFactory? engines;

    public CliApplication(ISystemFactsSource? facts = null, IReadOnlyList<ITweak>? tweaks = null, IPowerShellRunner? powerShell = null, IPowerReader? power = null, ICliEngineFactory? engines = null)
    {
        this.facts = facts;
        this.powerShell = powerShell;
        this.power = power;
        this.engines = engines;
        // A null list falls back to the full catalogue, but an empty list is kept, so
        // --list-tweaks can print "No tweaks found."
        _tweaks = tweaks ?? TweakCatalog.All;
    }

    /// <summary>Returns the process exit code.</summary>
    public int Run(CliParseResult parsed, ICliHost host)
    {
        ArgumentNullException.ThrowIfNull(parsed);
        ArgumentNullException.ThrowIfNull(host);

        // A parse error wins over everything else, so no flag checks or commands run on a command
        // line that failed to parse.
        if (parsed.Error is not null)
        {
            host.Error.WriteLine(parsed.Error);
            return Codes.BadArguments;
        }

        var arguments = parsed.Arguments;
        var diagnosticOverride = CliParser.HasFlag(arguments, "--diagnostic-ignore-os-gate");
        // The OS-gate override is only allowed on read-only paths: --scan, --dry-run, or --apply
        // with --dry-run. For example "--apply balanced --dry-run --diagnostic-ignore-os-gate"
        // gets through, while the same line without --dry-run returns BadArguments.
        if (diagnosticOverride && parsed.Action is not CliAction.Scan and not CliAction.DryRun
            && !(parsed.Action == CliAction.Apply && CliParser.HasFlag(arguments, "--dry-run")))
        {
            host.Error.WriteLine("--diagnostic-ignore-os-gate is only accepted with --scan or --dry-run.");
            return Codes.BadArguments;
        }

        switch (parsed.Action)
        {
            case CliAction.Version:
                host.Out.WriteLine(VersionLine());
                return Codes.Ok;

            case CliAction.Help:
                host.Out.WriteLine(HelpText());
                return Codes.Ok;

            case CliAction.Scan:
                return Scan(parsed, host, diagnosticOverride);

            case CliAction.ListTweaks:
                return ListTweaks(parsed, host);

            case CliAction.ExportDiagnostics:
                return ExportDiagnostics(parsed, host);

            case CliAction.ListProfiles:
                foreach (var profile in BuiltInProfiles.All)
                    host.Out.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{profile.Id,-22} {profile.Name,-24} {profile.Description}"));
                return Codes.Ok;

            case CliAction.TimerTest:
                return TimerTest(parsed, host);

            case CliAction.Apply:
            case CliAction.DryRun:
            case CliAction.RevertAll:
            case CliAction.Report:
            case CliAction.FpsCap:
                // One check covers all five write actions, so none of them can reach
                // CliWriteCommands without an engine factory.
                if (engines is null)
                {
                    host.Error.WriteLine("This command isn't available in this host.");
                    return Codes.UnknownError;
                }
                var commands = new CliWriteCommands(engines, host);
                // DryRun reuses Apply with the dry-run argument set to true. The discard arm can
                // only be FpsCap, because only these five actions reach this switch.
                return parsed.Action switch
                {
                    CliAction.Apply => commands.Apply(parsed, false),
                    CliAction.DryRun => commands.Apply(parsed, true),
                    CliAction.RevertAll => commands.RevertAll(parsed),
                    CliAction.Report => commands.Report(parsed),
                    _ => commands.FpsCap(parsed),
                };

            // Reaching Run with the Gui action means the caller chose not to open the app, so it
            // is treated as a usage error.
            case CliAction.Gui:
                host.Error.WriteLine("No command given.");
                return Codes.BadArguments;

            default:
                // Any other action names the first raw argument as the command that isn't
                // available.
                host.Error.WriteLine(string.Create(CultureInfo.InvariantCulture, $"'{arguments[0]}' is not available in this build yet."));
                return Codes.BadArguments;
        }
    }

    private int TimerTest(CliParseResult parsed, ICliHost host)
    {
        // Both the timer and the sleep probe must exist; the pattern binds them to locals so later
        // lines use them without further null checks.
        if (engines?.Timer is not { } timer || engines.SleepProbe is not { } probe)
        {
            host.Error.WriteLine("The timer test isn't available in this host.");
            return Codes.UnknownError;
        }

        var samples = 500;
        // The default is 500 samples. NumberStyles.None rejects signs, spaces and separators, and
        // the value must fall in 10 to 5000. So "--samples 20" runs 20 samples, while "5", "-5" or
        // "1,000" return BadArguments before anything is timed.
        if (CliParser.GetOption(parsed.Arguments, "--samples") is { } count && !(int.TryParse(count, NumberStyles.None, CultureInfo.InvariantCulture, out samples) && samples is >= 10 and <= 5000))
        {
            host.Error.WriteLine(string.Create(CultureInfo.InvariantCulture, $"--samples must be a number from 10 to {5000}."));
            return Codes.BadArguments;
        }

        // The resolution is read before the test. A null result prints a fallback line and the
        // test still runs.
        host.Out.WriteLine(timer.Query() is { } before ? $"Timer resolution: {before.Summary}" : "Timer resolution: Windows didn't report it.");
        host.Out.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Timing {samples} × Sleep(1) inside Combo's Tweaks…"));
        // The asynchronous test is waited on here, so this command blocks until every sample is
        // taken.
        var result = TimerPrecisionTest.RunAsync(probe, timer, samples: samples).GetAwaiter().GetResult();
        host.Out.WriteLine(result.Statistics.Summary);
        host.Out.WriteLine("No changes were made.");
        return Codes.Ok;
    }

    private int Scan(CliParseResult parsed, ICliHost host, bool ignoreOsGate)
    {
        if (facts is null)
        {
            host.Error.WriteLine("System scan is not available in this host.");
            return Codes.UnknownError;
        }

        // --format is optional and defaults to txt; any value other than txt or json is refused
        // before the machine is read.
        var output = CliParser.GetOption(parsed.Arguments, "--format") ?? "txt";
        if (output is not "txt" and not "json")
        {
            host.Error.WriteLine($"Unknown --format '{output}'. Use txt or json.");
            return Codes.BadArguments;
        }

        // The machine is read once per scan, and both report formats are built from that one
        // snapshot together with the tweak list and the override flag.
        var system = SystemInfoBuilder.Build(facts.Read());
        // Only the JSON output gets a newline appended, because both formats are printed with
        // Write rather than WriteLine.
        var text = output == "json"
            ? ScanReport.Json(system, _tweaks, ignoreOsGate) + Environment.NewLine
            : ScanReport.Text(system, _tweaks, ignoreOsGate);
        host.Out.Write(text);
        return Codes.Ok;
    }

    private int ExportDiagnostics(CliParseResult parsed, ICliHost host)
    {
        // The folder is the value that follows --export-diagnostics; if it is missing or only
        // whitespace, a usage line is printed.
        var folder = CliParser.GetOption(parsed.Arguments, "--export-diagnostics");
        if (string.IsNullOrWhiteSpace(folder))
        {
            host.Error.WriteLine("Usage: --export-diagnostics <folder>");
            return Codes.BadArguments;
        }
        // Nothing here changes the machine, but a support bundle has to come from a real read of it. With no
        // system reader there is no honest snapshot to write, so say so rather than bundling estimates.
        if (facts is null)
        {
            host.Error.WriteLine("Diagnostics are not available in this host.");
            return Codes.UnknownError;
        }

        string? networkSnapshot = null;
        if (powerShell is not null)
        {
            // The snapshot script gets up to 90 seconds. If it fails, the bundle is still written
            // without it and a note goes to the error writer.
            var snapshot = powerShell.Run(Scripts.NetworkSnapshot, null, TimeSpan.FromSeconds(90));
            networkSnapshot = snapshot.Succeeded ? snapshot.Json : null;
            if (!snapshot.Succeeded)
                host.Error.WriteLine("Note: the network snapshot could not be read; it is left out.");
        }

        IReadOnlyList<PowerSchemeInfo>? schemes = null;
        try
        {
            // Only InvalidOperationException is caught here; any other exception from reading
            // power plans leaves this method.
            schemes = power?.ListSchemes();
        }
        catch (InvalidOperationException)
        {
            // The power plans couldn't be read. The bundle still goes ahead without them, because a scan and
            // the rest of the diagnostics are exactly what is wanted when something is wrong.
            host.Error.WriteLine("Note: power plans could not be read; they are left out.");
        }

        // The facts are read again at this point, so the bundle holds a fresh snapshot together
        // with whatever network and power data was gathered.
        var files = DiagnosticsExport.Build(facts.Read(), _tweaks, networkSnapshot, schemes);
        try
        {
            // Files are written one at a time and each written path is echoed. If one fails, the
            // files already written stay on disk and no further files are tried.
            foreach (var (name, contents) in files)
                host.Out.WriteLine($"Wrote {host.WriteUserFile(folder, name, contents)}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            host.Error.WriteLine($"Could not write the diagnostics: {error.Message}");
            return Codes.BadArguments;
        }
        // This line is only reached when every file was written.
        host.Out.WriteLine("No changes were made.");
        return Codes.Ok;
    }

    private int ListTweaks(CliParseResult parsed, ICliHost host)
    {
        var output = CliParser.GetOption(parsed.Arguments, "--format") ?? "txt";
        // For the list, --format accepts txt or md, with txt as the default.
        if (output is not "txt" and not "md")
        {
            host.Error.WriteLine($"Unknown --format '{output}'. Use txt or md.");
            return Codes.BadArguments;
        }
        // Markdown goes out before the empty check, so an empty list still produces TweakDocs
        // output rather than the "No tweaks found." line.
        if (output == "md")
        {
            host.Out.Write(TweakDocs.Markdown(_tweaks));
            return Codes.Ok;
        }
        if (_tweaks.Count == 0)
        {
            host.Out.WriteLine("No tweaks found.");
            return Codes.Ok;
        }
        foreach (var tweak in _tweaks)
        {
            // Fixed column widths and the invariant culture keep one aligned line per tweak, with
            // the name last because its length varies.
            host.Out.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{tweak.Id.Value,-40} {TweakText.Display(tweak.Category),-15} {TweakTiers.Display(tweak.Tier),-8} {tweak.Risk,-9} {TweakText.ImpactLabel(tweak),-24} {tweak.Name}"));
        }
        return Codes.Ok;
    }

    public static string VersionLine()
    {
        // Developer builds add a warning that licence keys will not validate; other builds add
        // nothing.
        var developer = TrustedLicenceKeys.IsDeveloperBuild ? " (developer build: licence keys will not validate)" : string.Empty;
        return $"{ProductInfo.Name} {ProductInfo.InformationalVersion}{developer}";
    }

    /// <summary>
    /// The $$ raw string keeps single braces literal, so only double-brace holes are filled. The
    /// support line is added afterwards, and the Discord link appears only when an invite is set.
    /// </summary>
    public static string HelpText() =>
        $$"""
        {{ProductInfo.Name}} {{ProductInfo.Version}}   (run as administrator)

        Usage:
          GarteVia.exe                           Open the app
          GarteVia.exe --scan [--format txt|json] Show this PC's hardware, Windows and tweak support (read-only)
          GarteVia.exe --dry-run                 Show what Quick Optimise would change (changes nothing)
          GarteVia.exe --apply <ids|profile> [--dry-run] [--yes] [--accept-eula]
                                                     Apply tweaks (comma-separated IDs) or a profile
                                                     (a profile you saved in the app: custom:<name>)
          GarteVia.exe --revert-all [--dry-run] [--yes] [--restore-changed]
                                                     Undo every change Combo's Tweaks made
          GarteVia.exe --fps-cap <20-1000|unlimited> [--game <exe or full path>] [--dry-run] [--yes]
                                                     NVIDIA Max Frame Rate, for every game or one game
          GarteVia.exe --timer-test [--samples N]  Timer resolution and Sleep(1) precision (read-only)
          GarteVia.exe --report [--format txt|html|json]
                                                     Everything Combo's Tweaks changed (read-only)
          GarteVia.exe --list-tweaks [--format txt|md]  List every tweak with its plan, risk and impact
          GarteVia.exe --list-profiles           List the built-in profiles
          GarteVia.exe --export-diagnostics <folder>
                                                     Save a read-only snapshot for support (no names or IDs)
          GarteVia.exe --version                 Print the version
          GarteVia.exe --help                    Show this help

        Options for --apply:
          --yes                              Confirm a profile, several tweaks, Moderate tweaks or a network restart
          --accept-high-risk <id[,id]>       Confirm each High-risk tweak by ID
          --accept-eula                      Accept EULA.txt (not needed once accepted in the app)
          --continue-without-restore-point   Go ahead if Windows can't make a restore point (never for High-risk)
          --enable-system-protection         Turn System Protection on so a restore point can be made
          --recover | --recover-keep         Undo (recommended) or keep an interrupted earlier change first
          --suspend-bitlocker                Boot-setting tweaks: pause BitLocker until the next restart (restart soon)
          --no-suspend-bitlocker             Boot-setting tweaks: don't pause BitLocker (have your recovery key ready)
        Options for --revert-all:
          --restore-changed                  Also put back values that something else changed after us
          --suspend-bitlocker                If boot settings are put back, pause BitLocker until the next restart
        Common:
          --out <file>     Write output to a file instead of a console
          --no-pause       Don't wait for Enter when a new console window was opened

        Exit codes: 0 done, 1 finished with problems, 2 usage error, 3 refused for safety (the message names
        the missing flag), 4 no restore point, 5 backup couldn't be saved (nothing changed), 6 busy,
        7 needs Plus or Premium, 10 internal error, 3010 done - restart needed.

        Examples:
          GarteVia.exe --dry-run --out C:\Users\me\dry.txt
          GarteVia.exe --apply balanced --yes --accept-eula
          GarteVia.exe --revert-all --yes --out C:\ct-revert.txt

        """ +
        $"\nSupport: {ProductInfo.SupportEmail}{(ProductInfo.DiscordInvite is { } d ? $"  Discord: {d.AbsoluteUri}" : "")}";
}
