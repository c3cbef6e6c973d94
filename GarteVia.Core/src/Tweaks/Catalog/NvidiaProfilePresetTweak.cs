using System.Globalization;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Two ready NVIDIA Base Profile setups as one choice. Desktop is the full latency setup;
/// Laptop is low latency mode alone, leaving the power settings unchanged.
/// </summary>
public sealed class NvidiaProfilePresetTweak : DeclarativeTweak
{
    /// <summary>
    /// Option strings compared exactly by SettingsFor and WhyNot; renaming one changes which stored
    /// options are recognised.
    /// </summary>
    public const string Desktop = "desktop";
    public const string Laptop = "laptop";

    /// <summary>One driver setting's id, wanted value and display name.</summary>
    public sealed record PresetSetting(uint Id, uint Value, string Name);

    /// <summary>The Desktop preset's settings.</summary>
    public static IReadOnlyList<PresetSetting> DesktopSettings { get; } =
    [
        new(NvidiaSettingIds.MaxPrerenderedFrames, 1, "Low latency mode"),
        new(NvidiaSettingIds.PowerManagementMode, NvidiaSettingIds.PreferMaximumPerformance, "Power management mode"),
        new(NvidiaSettingIds.ShaderCacheSize, NvidiaSettingIds.ShaderCacheUnlimited, "Shader cache size"),
    ];

    /// <summary>The Laptop preset's settings.</summary>
    public static IReadOnlyList<PresetSetting> LaptopSettings { get; } =
    [
        new(NvidiaSettingIds.MaxPrerenderedFrames, 1, "Low latency mode"),
    ];

    /// <summary>
    /// Values here must match the Desktop and Laptop constants or SettingsFor returns null.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        "Preset",
        [
            new TweakChoiceValue(
                Desktop,
                "Desktop: low latency on, maximum performance, unlimited shader cache"),
            new TweakChoiceValue(
                Laptop,
                "Laptop: low latency on (power settings unchanged)"),
        ]);

    public override TweakChoice? Choice => ChoiceDefinition;

    /// <summary>
    /// Only Desktop's settings are declared, because Laptop's setting is also one of Desktop's and
    /// so is covered.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. DesktopSettings.Select(s => new TargetPattern(("nvidia.drs" +
            ":GLOBAL/0x" + s.Id.ToString("X8", CultureInfo.InvariantCulture))
            .ToUpperInvariant()))];

    public static IReadOnlyList<PresetSetting>? SettingsFor(string option) => option switch
    {
        Desktop => DesktopSettings,
        Laptop => LaptopSettings,
        _ => null,
    };

    /// <summary>
    /// Builds the key through NvidiaDrsChange so it matches the keys the applied changes record
    /// exactly.
    /// </summary>
    private static string TargetOf(PresetSetting s) =>
        new NvidiaDrsChange(DrsTarget.Global, s.Id, s.Value, s.Name).TargetKey;

    /// <summary>
    /// Which preset is currently applied, given every outstanding target key: any of
    /// Desktop's own settings present is Desktop, otherwise any of Laptop's is Laptop,
    /// otherwise none. Laptop's settings alone can't tell Desktop from Laptop (they're a
    /// strict subset), so the page uses this rather than the tweak's lit state.
    /// </summary>
    public static string? AppliedPreset(IEnumerable<string> outstandingTargets)
    {
        ArgumentNullException.ThrowIfNull(outstandingTargets);
        // Case is ignored, matching the upper-cased keys the targets use.
        var set = outstandingTargets.ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool any(IEnumerable<PresetSetting> settings) =>
            settings.Select(TargetOf).Any(set.Contains);
        // Only settings Desktop has and Laptop lacks are tested; low latency mode alone can't
        // prove Desktop.
        if (!any(DesktopSettings.Where(d => LaptopSettings.All(l => l.Id != d.Id))))
        {
            return any(LaptopSettings) ? Laptop : null;
        }

        return Desktop;
    }

    /// <summary>
    /// An unknown option yields no changes.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        SettingsFor(context.Option) is { } settings
            ? [.. settings.Select(s => (ChangeSpec)new NvidiaDrsChange(
                DrsTarget.Global, s.Id, s.Value, s.Name))]
            : Array.Empty<ChangeSpec>();

    /// <summary>
    /// Why this profile can't be used here: the driver condition, then the Desktop
    /// preset on a laptop-like machine, where its full setup drains the battery.
    /// </summary>
    public static string? WhyNot(TweakContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The driver condition is reported before the laptop check, so it wins when both apply.
        if (context.Machine.Nvidia.Unavailable is { } driverGate)
        {
            return driverGate;
        }

        return context.Option == Desktop && context.System.IsLaptopLike
            ? Loc.T("The Desktop preset keeps a laptop's graphics card at full power while games run, which drains the battery and heats it up. Choose Laptop.")
            : null;
    }
}
