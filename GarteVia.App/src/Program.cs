/*
 * Entry point that chooses one of three modes: tray hosting, the WPF GUI, or a command-line run. A
 * process without privileges that needs admin rights relaunches itself through the runas verb,
 * adding a marker flag that stops the child from trying to elevate again. A command-line run
 * builds a PowerShell runner, a system facts source and engines, runs the parsed action against an
 * acquired console, and stops the tray hold after a timer-hold action that succeeded for real.
 */
using System.ComponentModel;
using System.Diagnostics;
using GarteVia.Core.Cli;
using GarteVia.Core.Crosshair;
using GarteVia.Core.Scripting;
using GarteVia.Core.Timing;
using GarteVia.Platform.Cli;
using GarteVia.Platform.Hardware;
using GarteVia.Platform.Power;
using GarteVia.Platform.Scripting;
using GarteVia.Platform.Timing;

namespace GarteVia.App
{
    public static class Program
    {
        /// <summary>
        /// When this flag is present the process has already been relaunched, so it never tries to
        /// elevate a second time, even if it is still not privileged.
        /// </summary>
        private const string RelaunchedFlag = "--elevated-relaunch";

        [STAThread]
        public static int Main(string[] args)
        {
            // Before elevation and before WPF: a relaunch would die with its console.
            if (TrayHoldCommand.IsTrayMode(args))
            {
                // Tray mode gets a hold value only when HoldsTimer says so. The crosshair flag is
                // matched without regard to case.
                GuiArgs.Current = GuiArgs.Take(args.ToList());
                return TrayHost.Run(TrayHoldCommand.HoldsTimer(args) ? TrayHoldCommand.HoldFrom(args) : null, args.Contains(CrosshairTrayHandoff.CrosshairFlag, StringComparer.OrdinalIgnoreCase));
            }

            var relaunched = args.Contains(RelaunchedFlag, StringComparer.Ordinal);
            // The marker is removed so neither GuiArgs nor CliParser sees it. RelaunchElevated
            // adds it back exactly once.
            args = args.Where(a => a != RelaunchedFlag).ToArray();

            var remaining = args.ToList();
            // Take receives the same list that CliParser parses next.
            GuiArgs.Current = GuiArgs.Take(remaining);
            var parsed = CliParser.Parse(remaining);

            if (!Environment.IsPrivilegedProcess && !relaunched && NeedsAdmin(parsed))
            {
                // A GUI relaunch does not wait, so this process exits as soon as the elevated copy
                // starts. A command-line relaunch waits and returns the child's exit code.
                var exitCode = RelaunchElevated(args, waitForExit: !parsed.IsGui);
                if (exitCode != null)
                {
                    return exitCode.Value;
                }

                // If elevation is declined or fails, a command-line run returns 3, while a GUI run
                // returns 0 without ever opening a window.
                if (!parsed.IsGui)
                {
                    return 3;
                }

                return 0;
            }

            if (parsed.IsGui)
            {
                var app = new App();
                app.InitializeComponent();
                return app.Run();
            }

            // The output options are read from the full argument array, not from the parsed
            // remainder. The console is disposed when Main returns.
            using var console = CliConsole.Acquire(CliParser.GetOption(args, "--out"), CliParser.HasFlag(args, "--no-pause"));
            var runner = new PowerShellRunner();
            var source = new WindowsSystemFactsSource(runner);
            var code = new CliApplication(source, tweaks: null, runner, new PowerReader(), new CliEngines(source, runner, TimeProvider.System)).Run(parsed, console);

            // A hold action owns the timer itself, and must not survive the run -- unless dry-run, which changed nothing.
            if (parsed.Action == CliAction.TimerHold && !CliParser.HasFlag(args, "--dry-run") && code is 0 or 3010)
            {
                new TrayHoldControl().Stop();
            }

            return code;
        }

        /// <summary>The GUI always elevates; the command line elevates unless it errs or only reads.</summary>
        private static bool NeedsAdmin(CliParseResult parsed) => parsed.IsGui || (parsed.Error == null
            && parsed.Action is not (CliAction.NoAction or CliAction.Status or CliAction.ListTweaks or CliAction.CheckUpdate or CliAction.TimerStatus));

        /// <summary>Returns the child's exit code when waitForExit, 0 for a started GUI, null if decline or UAC failure.</summary>
        private static int? RelaunchElevated(IReadOnlyList<string> args, bool waitForExit)
        {
            // ProcessPath restarts this same executable. The runas verb only takes effect with
            // UseShellExecute set to true.
            var info = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            foreach (var argument in args)
            {
                // ArgumentList passes each argument on its own, so arguments that contain spaces
                // survive the relaunch intact.
                info.ArgumentList.Add(argument);
            }

            info.ArgumentList.Add(RelaunchedFlag);

            try
            {
                using var child = Process.Start(info);
                // Shell execution can start without returning a process object; that case counts
                // as no relaunch.
                if (child is null)
                {
                    return null;
                }

                if (!waitForExit)
                {
                    return 0;
                }

                child.WaitForExit();
                return child.ExitCode;
            }
            catch (Win32Exception)
            {
                return null;
            }
        }
    }
}
