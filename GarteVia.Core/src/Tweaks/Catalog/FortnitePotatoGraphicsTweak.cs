using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// Fortnite's graphics traded for speed through blur, as one choice of look. Every look
/// writes the same four driver settings (transparency supersampling, driver-controlled
/// LOD bias, LOD bias and texture filtering quality) into the Fortnite client's own
/// driver profile; the looks differ only in the LOD bias.
/// </summary>
public sealed class FortnitePotatoGraphicsTweak : DeclarativeTweak
{
    /// <summary>
    /// Option strings read by SettingsFor and LookOf, and accepted before "@" by
    /// GamePotatoGraphicsTweak.Parse.
    /// </summary>
    public const string Potato = "potato";
    public const string Clay = "clay";
    public const string Mild = "mild";
    public const string Medium = "medium";

    /// <summary>The Fortnite client's executable, whose own driver profile gets the settings.</summary>
    public const string Program = "FortniteClient-Win64-Shipping.exe";

    /// <summary>Potato: LOD bias +3 (the driver's value counts eighths).</summary>
    public const uint PotatoLodBias = 24u;

    /// <summary>Clay: LOD bias +8.625, everything textureless and blurry.</summary>
    public const uint ClayLodBias = 0x45u;

    /// <summary>Mild: LOD bias +1.</summary>
    public const uint MildLodBias = 8u;

    /// <summary>Medium: LOD bias +2, halfway between Mild and Potato.</summary>
    public const uint MediumLodBias = 16u;

    /// <summary>
    /// The order here is only the display order; every value must have a case in SettingsFor.
    /// </summary>
    private static readonly TweakChoice ChoiceDefinition = new(
        "Look",
        [
            new TweakChoiceValue(Potato, "Potato: blurry, flat textures (LOD bias +3.0000)"),
            new TweakChoiceValue(Medium, "Medium: between Mild and Potato (LOD bias +2.0000)"),
            new TweakChoiceValue(Mild, "Mild: a little blurry (LOD bias +1.0000)"),
            new TweakChoiceValue(Clay, "Clay: extreme blur, everything looks like clay (LOD bias +8.6250)"),
        ]);

    public override TweakChoice? Choice => ChoiceDefinition;

    /// <summary>The Fortnite client's own driver profile.</summary>
    public static DrsTarget Target { get; } = new(Program);

    /// <summary>
    /// Built once per look at type load, so each property returns the same list.
    /// </summary>
    public static IReadOnlyList<NvidiaProfilePresetTweak.PresetSetting> PotatoSettings { get; } =
        Settings(PotatoLodBias);

    public static IReadOnlyList<NvidiaProfilePresetTweak.PresetSetting> ClaySettings { get; } =
        Settings(ClayLodBias);

    public static IReadOnlyList<NvidiaProfilePresetTweak.PresetSetting> MildSettings { get; } =
        Settings(MildLodBias);

    public static IReadOnlyList<NvidiaProfilePresetTweak.PresetSetting> MediumSettings { get; } =
        Settings(MediumLodBias);

    /// <summary>
    /// Only the third entry varies by look. LookOf reads NvidiaSettingIds.LodBias, so it must stay the
    /// LOD bias id.
    /// </summary>
    private static IReadOnlyList<NvidiaProfilePresetTweak.PresetSetting> Settings(uint lodBias) =>
    [
        new(NvidiaSettingIds.TransparencySupersampling, NvidiaSettingIds.TransparencySupersamplingAll, "Antialiasing - Transparency Supersampling"),
        new(NvidiaSettingIds.DriverControlledLodBias, 0u, "Texture filtering - Driver Controlled LOD Bias"),
        new(NvidiaSettingIds.LodBias, lodBias, "Texture filtering - LOD Bias (DX)"),
        new(NvidiaSettingIds.TextureFilteringQuality, NvidiaSettingIds.TextureFilteringHighPerformance, "Texture filtering - Quality"),
    ];

    /// <summary>The settings a look writes; null for an unknown look.</summary>
    public static IReadOnlyList<NvidiaProfilePresetTweak.PresetSetting>? SettingsFor(string option) => option switch
    {
        Potato => PotatoSettings,
        Clay => ClaySettings,
        Mild => MildSettings,
        Medium => MediumSettings,
        _ => null,
    };

    /// <summary>
    /// Declared from Potato alone: every look writes the same four ids to the same profile, so the
    /// keys don't depend on the look.
    /// </summary>
    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. PotatoSettings.Select(
            s => new TargetPattern(new NvidiaDrsChange(Target, s.Id, s.Value, s.Name).TargetKey)),
        ];

    /// <summary>
    /// An unknown look yields no changes.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context) =>
        SettingsFor(context.Option) is { } settings
            ? [.. settings.Select(s => (ChangeSpec)new NvidiaDrsChange(Target, s.Id, s.Value, s.Name))]
            : Array.Empty<ChangeSpec>();

    /// <summary>
    /// Why this can't be used here: the driver condition, verbatim.
    /// </summary>
    public static string? WhyNot(TweakContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Machine.Nvidia.Unavailable;
    }

    /// <summary>The look whose LOD bias is set in the given profile, or null when none is.</summary>
    public static string? LookOf(INvidiaSettingsReader nvidia, DrsTarget target)
    {
        ArgumentNullException.ThrowIfNull(nvidia);
        // Only the LOD bias is read, since it is the one value that tells the looks apart.
        var reading = nvidia.Read(target, NvidiaSettingIds.LodBias);
        // A value inherited from elsewhere doesn't count as a look set in this profile.
        if (!reading.SetHere)
        {
            return null;
        }

        // Each look's bias must stay distinct, or LookOf can't tell them apart.
        return reading.Value switch
        {
            PotatoLodBias => Potato,
            ClayLodBias => Clay,
            MildLodBias => Mild,
            MediumLodBias => Medium,
            _ => null,
        };
    }
}
