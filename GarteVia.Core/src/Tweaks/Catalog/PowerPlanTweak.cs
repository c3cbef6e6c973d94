using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>One power plan setting to write: its subgroup, setting, value and alias.</summary>
public sealed record PowerSettingSpec(Guid Subgroup, Guid Setting, uint Value, string Alias);

/// <summary>
/// Sets power plan settings on the active scheme. Each spec writes its plugged-in value, and
/// its on-battery value too unless the PC is a laptop or the tweak is plugged-in only.
/// </summary>
public sealed class PowerPlanTweak : DeclarativeTweak
{
    public required IReadOnlyList<PowerSettingSpec> Settings { get; init; }

    /// <summary>
    /// Write only the plugged-in value; the on-battery value is left alone.
    /// </summary>
    public bool PluggedInOnly { get; init; }

    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [.. Settings.Select(s =>
            new TargetPattern($"power.setting:*/{s.Subgroup}/{s.Setting}".ToUpperInvariant()))];

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // Read at describe time, so the changes target whichever scheme is active then.
        Guid scheme = context.Machine.Power.GetActiveScheme();
        // Null leaves the on-battery value unwritten. Laptops keep their battery value, and so
        // does a plugged-in-only tweak; a desktop gets both values set to the same number.
        uint? Dc(PowerSettingSpec s) =>
            context.System.IsLaptopLike || PluggedInOnly ? null : s.Value;
        return
        [
            .. Settings.Select(s => (ChangeSpec)new PowerSettingChange(
                scheme, s.Subgroup, s.Setting, s.Value, Dc(s), s.Alias))
        ];
    }
}
