using System.Globalization;
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>One setting of a power scheme; a null <paramref name="Dc"/> leaves the on-battery value alone.</summary>
public sealed record PowerSettingChange(Guid Scheme, Guid Subgroup, Guid Setting, uint Ac, uint? Dc, string Alias) : ChangeSpec
{
    public const string KindName = "power.setting";
    public override string Kind => KindName;
    public override string TargetKey => $"{KindName}:{Scheme}/{Subgroup}/{Setting}".ToUpperInvariant();
}

public sealed class PowerSettingHandler : ChangeHandler<PowerSettingChange>
{
    public override string Kind => PowerSettingChange.KindName;

    protected override JsonNode Capture(PowerSettingChange spec, IMachineReader machine)
    {
        var read = machine.Power.ReadIndex(spec.Scheme, spec.Subgroup, spec.Setting);
        return new JsonObject { ["ac"] = read?.Ac, ["dc"] = read?.Dc };
    }

    protected override bool CanRestoreFaithfully(PowerSettingChange spec, JsonNode original, out string? reason)
    {
        reason = original["ac"] == null ? Loc.T("This power plan setting couldn't be read.") : null;
        return reason == null;
    }

    protected override bool IsApplied(PowerSettingChange spec, IMachineReader machine) =>
        machine.Power.ReadIndex(spec.Scheme, spec.Subgroup, spec.Setting) is { } read
        && read.Ac == spec.Ac && (spec.Dc is null || read.Dc == spec.Dc);

    protected override bool MatchesOriginal(PowerSettingChange spec, JsonNode original, IMachineReader machine) =>
        machine.Power.ReadIndex(spec.Scheme, spec.Subgroup, spec.Setting) is { } read
        && read.Ac == original["ac"]?.GetValue<uint>() && read.Dc == original["dc"]?.GetValue<uint>();

    protected override void Apply(PowerSettingChange spec, IMachineWriter writer) =>
        writer.Power.WriteIndex(spec.Scheme, spec.Subgroup, spec.Setting, spec.Ac, spec.Dc);

    protected override void Restore(PowerSettingChange spec, JsonNode original, IMachineWriter writer) =>
        writer.Power.WriteIndex(spec.Scheme, spec.Subgroup, spec.Setting,
            original["ac"]!.GetValue<uint>(), original["dc"]?.GetValue<uint>());

    protected override JsonNode Serialize(PowerSettingChange spec) => new JsonObject
    {
        ["scheme"] = spec.Scheme.ToString(),
        ["subgroup"] = spec.Subgroup.ToString(),
        ["setting"] = spec.Setting.ToString(),
        ["ac"] = spec.Ac,
        ["dc"] = spec.Dc,
        ["alias"] = spec.Alias,
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new PowerSettingChange(
            Guid.Parse(json["scheme"]!.GetValue<string>()),
            Guid.Parse(json["subgroup"]!.GetValue<string>()),
            Guid.Parse(json["setting"]!.GetValue<string>()),
            json["ac"]!.GetValue<uint>(),
            json["dc"]?.GetValue<uint>(),
            json["alias"]!.GetValue<string>());
    }

    protected override string DescribeTarget(PowerSettingChange spec) => Loc.T($"Power plan setting {spec.Alias}");

    protected override string DescribeDesired(PowerSettingChange spec) => spec.Dc is { } dc
        ? Loc.T($"{spec.Ac.ToString(CultureInfo.InvariantCulture)} (plugged in), {dc.ToString(CultureInfo.InvariantCulture)} (on battery)")
        : Loc.T($"{spec.Ac.ToString(CultureInfo.InvariantCulture)} (plugged in)");

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        return original["ac"] is null
            ? Loc.T("(unknown)")
            : Loc.T($"{original["ac"]} (plugged in), {original["dc"]} (on battery)");
    }
}
