/*
 * Builds a plain-text description of a PC for the assistant from a SystemInfo and up to three
 * lists of tweak ids. Build writes one "Label: value" line each for Windows, form factor,
 * processor, graphics, memory, displays, connection, GPU scheduling and power plan, and skips
 * facts the model lacks. The tweak lists come last. They are stripped of blank ids, de-duplicated
 * and sorted ordinally, so the same input always gives the same text. Display and Clean format the
 * monitor and hardware names used on those lines.
 */
using System.Globalization;
using System.Text;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Ai;

/// <summary>
/// Turns the detected system into a short English paragraph for the assistant to read.
/// </summary>
public static class AiPcSummary
{
    /// <summary>How many tweak names to list before ending with "and N more". We don't want
    /// to send 400 names to answer "what's applied".</summary>
    private const int MaxTweaks = 40;

    /// <summary>
    /// Matched case-insensitively, so "high performance" counts. A plan name outside this set drops
    /// the power plan line entirely.
    /// </summary>
    private static readonly HashSet<string> KnownPowerPlans = new(StringComparer.OrdinalIgnoreCase)
    {
        "Balanced",
        "High performance",
        "Power saver",
        "Ultimate Performance",
        "Ultimate Performance (Combo's Tweaks)",
        "Combo's Desktop plan",
        "Combo's Laptop plan",
        $"Ultimate Performance ({ProductInfo.Name})",
        $"{ProductInfo.Name} Desktop plan",
        $"{ProductInfo.Name} Laptop plan",
    };

    /// <summary>
    /// Only system and appliedTweakIds are required. The two optional lists may be null and then
    /// count as empty. The result has no trailing newline, because the last line uses Append rather
    /// than AppendLine.
    /// </summary>
    public static string Build(SystemInfo system, IEnumerable<string> appliedTweakIds, IEnumerable<string>? notForThisPc = null, IEnumerable<string>? alreadyOn = null)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(appliedTweakIds);

        var culture = CultureInfo.InvariantCulture;
        var text = new StringBuilder();

        text.AppendLine($"Windows: {system.Os.FriendlyName}");
        text.AppendLine($"PC: {system.FormFactor switch { FormFactor.Desktop => "desktop", FormFactor.Laptop => "laptop", _ => "unknown type" }}");
        text.AppendLine($"Processor: {Clean(system.Cpu.Name)} ({system.Cpu.Cores} cores, {system.Cpu.Threads} threads)");

        // Lists the physical GPUs, or the first GPU when none is physical. OfType drops the null
        // that DefaultIfEmpty yields for an empty list, so no GPUs means no Graphics line. At most
        // two are written.
        foreach (var gpu in system.Gpus.Where(g => g.IsPhysical).DefaultIfEmpty(system.Gpus.FirstOrDefault()).OfType<GpuInfo>().Take(2))
        {
            var driver = gpu.DriverVersion;
            text.AppendLine($"Graphics: {Clean(gpu.Name)}{(driver is { Length: > 0 } ? $" (driver {driver})" : string.Empty)}");
        }

        // The total is written with at most one decimal in the invariant culture, so 15.94 becomes
        // "15.9" and 16.0 becomes "16". The speed is added only when it is known.
        text.AppendLine(
            system.Memory.SpeedMts is { } speed
                ? $"Memory: {system.Memory.TotalGb.ToString("0.#", culture)} GB at {speed} MT/s"
                : $"Memory: {system.Memory.TotalGb.ToString("0.#", culture)} GB");

        // Uses the main monitor, or else the first one, followed by up to two others. With no
        // monitors it falls back to the primary refresh rate alone, and with neither no display
        // line is written.
        var main = system.Monitors.FirstOrDefault(m => m.IsMain) ?? system.Monitors.FirstOrDefault();
        if (main is not null)
        {
            text.AppendLine($"Main display: {Display(main)}");
            foreach (var other in system.Monitors.Where(m => m != main).Take(2))
            {
                text.AppendLine($"Other display: {Display(other)}");
            }
        }
        else if (system.PrimaryRefreshRateHz is { } hz)
        {
            text.AppendLine($"Display: {hz} Hz");
        }

        // A missing network, a missing active adapter or an unlisted kind all read as no
        // connection.
        text.AppendLine($"Internet: {system.Network?.Active?.Kind switch { AdapterKind.Ethernet => "network cable (Ethernet)", AdapterKind.WiFi => "Wi-Fi", AdapterKind.Other => "another kind of connection (VPN, bridge or virtual adapter)", _ => "no connection found" }}");

        if (system.Hags is { } hags)
        {
            text.AppendLine($"Hardware-accelerated GPU scheduling: {(hags.Supported ? hags.Enabled ? "on" : "off" : "not supported")}");
        }

        // A plan Windows was not made with (a laptop maker's own, say) might or might not be one
        // of our concepts, so we say nothing about it rather than guessing wrong.
        if (system.Power.ActiveSchemeName is { } plan && KnownPowerPlans.Contains(plan))
        {
            text.AppendLine($"Power plan: {plan}");
        }

        // Unlike the two lists below, this one is not capped at MaxTweaks.
        var wrongPc = (notForThisPc ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        if (wrongPc.Count > 0)
        {
            text.AppendLine($"Not for this PC: {string.Join(", ", wrongPc)}");
        }

        var applied = appliedTweakIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

        // Tweaks already on in Windows that this app did not apply.
        var earlier = (alreadyOn ?? []).Where(id => !string.IsNullOrWhiteSpace(id) && !applied.Contains(id)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // Ids the app applied were filtered out above, so each id appears in only one list. Output
        // is capped at MaxTweaks: 45 ids print the first 40 followed by " and 5 more".
        if (earlier.Count > 0)
        {
            text.AppendLine($"Already on in Windows: {string.Join(", ", earlier.Take(MaxTweaks))}{(earlier.Count > MaxTweaks ? $" and {earlier.Count - MaxTweaks} more" : string.Empty)}");
        }

        text.Append("Applied with Combo's Tweaks: ");
        text.Append(applied.Count == 0
            ? "nothing yet"
            : string.Join(", ", applied.Take(MaxTweaks)) + (applied.Count > MaxTweaks ? $" and {applied.Count - MaxTweaks} more" : string.Empty));

        return text.ToString();
    }

    private static string Display(MonitorInfo m)
    {
        // Math.Round rounds halves to even on a double. A rate of 59.94 becomes 60, giving for
        // example "60 Hz now, up to 144 Hz (1920×1080)".
        var current = Math.Round(m.RefreshHz).ToString("0", CultureInfo.InvariantCulture);
        var max = m.MaxRefreshHz is { } top ? $", up to {Math.Round(top).ToString("0", CultureInfo.InvariantCulture)} Hz" : string.Empty;
        return $"{current} Hz now{max} ({m.Width}×{m.Height})";
    }

    /// <summary>
    /// Null or blank names become "unknown". Otherwise (R) and (TM) are removed in any letter case
    /// and runs of whitespace collapse to one space, so "Intel(R) Core(TM) i7" becomes "Intel Core
    /// i7".
    /// </summary>
    private static string Clean(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? "unknown"
            : string.Join(' ', name.Replace("(R)", string.Empty, StringComparison.OrdinalIgnoreCase)
                                  .Replace("(TM)", string.Empty, StringComparison.OrdinalIgnoreCase)
                                  .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}
