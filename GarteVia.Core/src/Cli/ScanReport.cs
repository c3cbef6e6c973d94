/*
 * Builds two views of one read-only scan: an aligned plain-text report and an indented JSON
 * document. Both take the detected system, the tweak list and the server-gate flag, and compute
 * the global blocker once. They then judge every tweak against that blocker: when one exists, each
 * tweak is marked not applicable with the blocker's text, and its own applicability check is not
 * called. Neither method changes anything on the machine. The text ends with NoChangesLine, and
 * the JSON ends with changesMade set to false.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Cli;

/// <summary>
/// The text the CLI scan prints, and the JSON body of the same scan. Pure, so it's testable and
/// both front ends show the same thing.
/// </summary>
public static class ScanReport
{
    /// <summary>
    /// The final line, printed verbatim at the end of a read-only scan.
    /// </summary>
    public const string NoChangesLine = "No changes were made.";

    /// <summary>Human-readable scan (CLI output).</summary>
    public static string Text(SystemInfo s, IReadOnlyList<ITweak> tweaks, bool ignoreServerGate)
    {
        // Null arguments throw before any output is built, so a caller never receives a partial
        // report.
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(tweaks);

        StringBuilder sb = new();
        // Pads the label left-aligned to 17 characters so every value starts in the same column;
        // "CPU:" (4 characters) gets 13 spaces. The invariant culture keeps numbers formatted the
        // same on every locale.
        void Line(string label, string value) =>
            sb.Append(CultureInfo.InvariantCulture, $"{label,-17}{value}").AppendLine();

        sb.AppendLine(CultureInfo.InvariantCulture, $"{ProductInfo.Name} {ProductInfo.Version} - system scan");
        // This only prints a notice; the flag's actual effect comes from passing it to
        // GlobalBlocker further down.
        if (ignoreServerGate)
        {
            sb.AppendLine(
                "[diagnostic] --diagnostic-ignore-os-gate: the Windows Server check is ignored for this read-only scan.");
        }

        sb.AppendLine();
        Line("Windows:", s.Os.FriendlyName);
        Line("CPU:", string.Create(CultureInfo.InvariantCulture,
            $"{s.Cpu.Name} ({s.Cpu.Cores} cores / {s.Cpu.Threads} threads)"));
        // An empty GPU list still produces one GPU row; otherwise there is one row per adapter.
        if (s.Gpus.Count == 0)
        {
            Line("GPU:", "none detected");
        }

        foreach (GpuInfo g in s.Gpus)
        {
            // IsPhysical is checked first, so a non-physical adapter reads "virtual" whatever
            // IsDiscrete says.
            string kind = !g.IsPhysical ? "virtual" : g.IsDiscrete ? "discrete" : "integrated";
            Line("GPU:", g.Name + " (" + kind + ")");
        }

        // The scheduling row is left out entirely when Hags is null, and "not supported" takes
        // precedence over the Enabled value.
        if (s.Hags is { } hags)
        {
            Line("GPU scheduling:", !hags.Supported
                ? "hardware-accelerated scheduling not supported by this GPU/driver"
                : hags.Enabled
                    ? "hardware-accelerated scheduling on"
                    : "hardware-accelerated scheduling supported, currently off");
        }

        // The "0.#" format keeps at most one decimal: 15.94 prints "15.9 GB" and 16 prints "16
        // GB". The speed is added only when SpeedMts has a value.
        Line("RAM:", s.Memory.SpeedMts is { } m
            ? string.Create(CultureInfo.InvariantCulture,
                $"{s.Memory.TotalGb:0.#} GB @ {m} MT/s")
            : string.Create(CultureInfo.InvariantCulture,
                $"{s.Memory.TotalGb:0.#} GB"));
        // Any form factor other than Desktop or Laptop falls to the last arm.
        Line("Form factor:", s.FormFactor switch
        {
            FormFactor.Desktop => "Desktop",
            FormFactor.Laptop => s.Power.OnBattery ? "Laptop (on battery)" : "Laptop (plugged in)",
            _ => "Unknown (treated as a laptop)",
        });
        Line("Power plan:",
            (s.Power.ActiveSchemeName ?? "unknown") + (s.Power.IsModernStandby ? " (Modern Standby PC)" : string.Empty));
        if (s.PrimaryRefreshRateHz is { } hz)
        {
            Line("Display:", string.Create(CultureInfo.InvariantCulture, $"{hz} Hz"));
        }

        Line("Virtual machine:", s.Virt.IsSandbox ? "Yes (Windows Sandbox)" : s.Virt.IsVirtualMachine ? "Yes" : "No");
        Line("Managed PC:", s.Security.IsManaged
            ? "Yes, by " + s.Security.ManagedBy
            : s.Security.WorkOrSchoolAccountAdded
                ? "No (a work or school account is added, but Windows isn't managed by it)"
                : "No");
        Line("Safe Mode:", s.Boot.IsSafeMode ? "Yes - only the Restore screen is available" : "No");
        // The checks run in order: no network data gives "Not read"; no active adapter shows
        // AdapterBlocker or "No connection"; an active adapter shows Blocker if set, otherwise its
        // kind and description. Any kind other than WiFi is labelled Ethernet.
        Line("Network:", s.Network is not { } nw ? "Not read"
            : nw.Active is null ? nw.AdapterBlocker ?? "No connection"
            : nw.Blocker ?? ((nw.Active.Kind == AdapterKind.WiFi ? "Wi-Fi" : "Ethernet") + ": " + nw.Active.Description));
        // Hypervisor and dynamic tick text are shown only when the boot config was read and
        // reports Available.
        Line("Boot settings:", s.Boot.Config is not { } boot ? "not read"
            : !boot.Available ? "unavailable"
            : "hypervisor " + boot.HypervisorText + "; dynamic tick " + boot.DynamicTickText);
        Line("Session:", (s.Session.IsElevated ? "administrator" : "not elevated") +
            (s.Session.UserMismatch ? "; different admin account than the signed-in user (per-user tweaks disabled)" : string.Empty) +
            (s.Session.IsRemote ? "; remote session" : string.Empty));
        Line("Architecture:", s.Arch switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "ARM64 (x64 app under emulation)",
            _ => "other",
        });
        sb.AppendLine();

        // Computed once and reused for both the Status line and every tweak verdict below.
        string? global = s.GlobalBlocker(ignoreServerGate);
        Line("Status:", global is null ? "Supported" : "Not supported: " + global);
        sb.AppendLine();

        if (tweaks.Count == 0)
        {
            sb.AppendLine("Tweaks: none found.");
        }
        else
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Tweaks ({tweaks.Count}):");
            foreach (ITweak t in tweaks)
            {
                // With a global blocker present, every tweak carries that blocker as its reason
                // instead of its own check's result.
                Applicability ok = global is null ? t.IsApplicable(s) : Applicability.No(global);
                // The Applicability value is used directly as the condition, and Reason supplies
                // the text when it is false.
                string verdict = ok ? "applies" : "not supported: " + ok.Reason;
                // The id is padded to 40 columns and the risk to 9; longer values push the verdict
                // right rather than being cut off.
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"  {t.Id.Value,-40} {t.EffectiveRisk(s),-9} {verdict}");
            }
        }

        sb.AppendLine();
        // Every successful call ends with this exact line, whatever the status or the tweak count.
        sb.AppendLine(NoChangesLine);

        return sb.ToString();
    }

    /// <summary>JSON version of the scan.</summary>
    public static string Json(SystemInfo s, IReadOnlyList<ITweak> tweaks, bool ignoreServerGate)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(tweaks);

        // Uses the same blocker rule as the text report, so both outputs agree on support and on
        // each tweak's reason.
        string? blocker = s.GlobalBlocker(ignoreServerGate);
        // Because DefaultIgnoreCondition is Never, nullable values such as hagsSupported, ramMts
        // or hypervisorLaunchType are written as JSON null rather than omitted. CPU, GPU and the
        // other hardware fields sit nested inside the os object.
        object payload = new
        {
            product = ProductInfo.Name,
            version = ProductInfo.Version,
            ignoreServerGate,
            os = new
            {
                name = s.Os.FriendlyName,
                build = s.Os.Build,
                win11 = s.Os.IsWin11,
                server = s.Os.IsServer,
                cpu = new { vendor = s.Cpu.Vendor.ToString(), name = s.Cpu.Name, cores = s.Cpu.Cores, threads = s.Cpu.Threads, dualCcdX3d = s.Cpu.IsDualCcdX3D },
                gpus = s.Gpus.Select(g => new
                {
                    name = g.Name,
                    vendor = g.Vendor.ToString(),
                    physical = g.IsPhysical,
                    discrete = g.IsDiscrete,
                }),
                hagsSupported = s.Hags?.Supported,
                hagsEnabled = s.Hags?.Enabled,
                ramGb = s.Memory.TotalGb,
                ramMts = s.Memory.SpeedMts,
                formFactor = s.FormFactor.ToString(),
                powerPlan = s.Power.ActiveSchemeName,
                modernStandby = s.Power.IsModernStandby,
                onBattery = s.Power.OnBattery,
                refreshRateHz = s.PrimaryRefreshRateHz,
                virtualMachine = s.Virt.IsVirtualMachine,
                sandbox = s.Virt.IsSandbox,
                managedPc = s.Security.IsManaged,
                managedBy = s.Security.ManagedBy,
                networkAdapter = s.Network?.Active is { } nwa ? nwa.Kind.ToString() : null,
                networkBlocker = s.Network?.AdapterBlocker,
                workOrSchoolAccount = s.Security.WorkOrSchoolAccountAdded,
                safeMode = s.Boot.IsSafeMode,
                bootConfigRead = s.Boot.Config?.Available,
                hypervisorLaunchType = s.Boot.Config?.HypervisorLaunchType,
                dynamicTickDisabled = s.Boot.Config?.DisableDynamicTick,
                isElevated = s.Session.IsElevated,
                userMismatch = s.Session.UserMismatch,
                isRemote = s.Session.IsRemote,
                architecture = s.Arch.ToString(),
            },
            supported = blocker is null,
            blocker,
            tweaks = tweaks.Select(t =>
            {
                // If blocker is set, every tweak reports applicable false with the blocker as its
                // reason; otherwise the tweak's own check decides.
                Applicability ok = blocker is null ? t.IsApplicable(s) : Applicability.No(blocker);
                return new
                {
                    id = t.Id.Value,
                    // The card's painting rule per machine (desktop/laptop columns), so a GUI scan
                    // doesn't re-derive which Risk a device gets.
                    risk = t.EffectiveRisk(s).ToString(),
                    applicable = ok.IsApplicable,
                    reason = ok.Reason,
                };
            }),
            changesMade = false,
        };

        // The gpus and tweaks sequences are lazy Selects, so IsApplicable and EffectiveRisk
        // actually run while serialization enumerates them here.
        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// A single options instance is shared by every call; indented output is easier to read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
