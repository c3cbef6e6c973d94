using System.Globalization;

namespace GarteVia.Core.Timing;

/// <summary>
/// Pure helpers for the background timer‑hold process: building and parsing the per‑user Run‑value command,
/// the milliseconds validation/formatting and the “is this our own exe?” check — without any filesystem or
/// process access, so it stays testable on a machine without Windows.
/// </summary>
public static class TrayHoldCommand
{
    /// <summary>The name of the per‑user Run value that starts the timer hold with Windows.</summary>
    public const string RunValueName = "GarteVia.TimerHold";

    /// <summary>The command‑line flag for the hidden mode.</summary>
    public const string TrayFlag = "--tray";

    /// <summary>A flag telling tray mode to hold the Windows timer at the following millisecond value.</summary>
    /// <remarks>
    /// Appears before the value: “--tray --hold 0.503”.
    /// </remarks>
    public const string HoldFlag = "--hold";

    /// <summary>The smallest millisecond value the tray hold accepts.</summary>
    public const double MinMs = 0.5;

    /// <summary>The largest millisecond value the tray hold accepts.</summary>
    public const double MaxMs = 1.0;

    /// <summary>Per‑user Local\ event name of the stop signal of a running tray‑holder instance.</summary>
    public const string StopEventName = @"Local\GarteVia.TimerHold.Stop";

    /// <summary>The given amount of milliseconds as a string — fixed with three decimals in the invariant culture.</summary>
    public static string Ms(double ms) => ms.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>Settings‑side serialization: milliseconds + path — and the inverse.</summary>
    public static string ToOption(double ms, string exePath) => $"{Ms(ms)}|{exePath}";

    public static (double ms, string exePath)? ParseOption(string? option)
    {
        // Requires exactly two '|'‑separated parts, so this undoes ToOption. A path containing '|'
        // could not round‑trip, and IsOwnExe rejects such a path anyway.
        if (option?.Split('|') is not [string s, string path]
            || !TryParseMs(s, out double ms) || !IsOwnExe(path))
            return null;
        return (ms, path);
    }

    /// <summary>The hidden command line for a given value: “"&lt;exe&gt;" --tray --hold 0.503”.</summary>
    public static string Build(double ms, string exePath) => $"\"{exePath}\" {TrayFlag} {HoldFlag} {Ms(ms)}";

    /// <summary>Dot‑decimal number between 0.5 and 1 (six characters maximum).</summary>
    public static bool TryParseMs(string? text, out double ms)
    {
        // The out value must be set before the short‑circuit. If the text parses but is out of
        // range, ms keeps the parsed value even though the result is false.
        ms = 0;
        // Six characters allow "0.5000" or "1.0000". AllowDecimalPoint rejects signs, exponents,
        // whitespace and group separators, so "-0.5" or " 0.5" fail.
        return text is { Length: <= 6 }
            && double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out ms)
            && ms is >= MinMs and <= MaxMs;
    }

    /// <summary>“Is this our own executable?”: an absolute drive path whose file name starts with the program name and ends in .exe; the disk is not touched.</summary>
    public static bool IsOwnExe(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && path.Length <= 260
        && !path.Any(c => c is '"' or '<' or '>' or '|' or '*' or '?' || char.IsControl(c))
        && path[(path.LastIndexOf('\\') + 1)..] is var file
        && path.Length > 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\'
        && file.StartsWith("GarteVia", StringComparison.OrdinalIgnoreCase)
        && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>“Does this command line hold the Windows timer”: true when the hold flag is present.</summary>
    public static bool HoldsTimer(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return args.Any(a => string.Equals(a, HoldFlag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The millisecond value to hold: the argument after the flag, if it is in range, otherwise <see cref="MinMs"/>.</summary>
    public static double HoldFrom(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Copies the list only to use FindIndex. The first "--hold" wins if the flag appears more
        // than once.
        int i = args.ToList().FindIndex(a => string.Equals(a, HoldFlag, StringComparison.OrdinalIgnoreCase));
        // A missing, out‑of‑range or unparsable value falls back to MinMs, so "--tray --hold"
        // alone holds 0.5 ms.
        return i >= 0 && i + 1 < args.Count && TryParseMs(args[i + 1], out double ms) ? ms : MinMs;
    }

    /// <summary>The background program was launched in hidden mode: “<c>--tray</c>” in the command line.</summary>
    public static bool IsTrayMode(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return args.Any(a => string.Equals(a, TrayFlag, StringComparison.OrdinalIgnoreCase));
    }
}
