using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>Makes a tagged copy of the template scheme active; undo makes the earlier scheme active again and deletes the copy.</summary>
public sealed class PowerActiveSchemeHandler : ChangeHandler<PowerActiveSchemeChange>, IEffectfulChangeHandler
{
    public override string Kind => PowerActiveSchemeChange.KindName;

    public JsonNode ApplyWithEffects(ChangeSpec spec, IMachineReader reader, IMachineWriter writer) =>
        new JsonObject { ["copy"] = Activate((PowerActiveSchemeChange)spec, writer).ToString() };

    public void RestoreWithEffects(ChangeSpec spec, JsonNode original, IMachineReader reader, IMachineWriter writer)
    {
        Restore((PowerActiveSchemeChange)spec, original, writer);
        if (original["effects"]?["copy"]?.GetValue<string>() is { } copy)
            writer.Power.DeleteScheme(Guid.Parse(copy));
    }

    protected override JsonNode Capture(PowerActiveSchemeChange spec, IMachineReader machine) =>
        new JsonObject { ["active"] = machine.Power.GetActiveScheme().ToString() };

    /// <summary>The copy carries the tag as its description, which is how it is recognised; a plan without a description isn't ours.</summary>
    protected override bool IsApplied(PowerActiveSchemeChange spec, IMachineReader machine) =>
        machine.Power.ReadDescription(machine.Power.GetActiveScheme())?.Contains(spec.Tag, StringComparison.Ordinal) == true;

    protected override bool MatchesOriginal(PowerActiveSchemeChange spec, JsonNode original, IMachineReader machine) =>
        machine.Power.GetActiveScheme() == Guid.Parse(original["active"]!.GetValue<string>());

    protected override void Apply(PowerActiveSchemeChange spec, IMachineWriter writer) => Activate(spec, writer);

    protected override void Restore(PowerActiveSchemeChange spec, JsonNode original, IMachineWriter writer) =>
        writer.Power.SetActiveScheme(Guid.Parse(original["active"]!.GetValue<string>()));

    private static Guid Activate(PowerActiveSchemeChange spec, IMachineWriter writer)
    {
        var copy = writer.Power.DuplicateScheme(spec.Template);
        writer.Power.WriteNames(copy, spec.PlanName, spec.Tag);
        foreach (var s in spec.Settings ?? [])
            writer.Power.WriteIndex(copy, s.Subgroup, s.Setting, s.Ac, s.Dc);
        writer.Power.SetActiveScheme(copy);
        return copy;
    }

    protected override JsonNode Serialize(PowerActiveSchemeChange spec) => new JsonObject
    {
        ["template"] = spec.Template.ToString(),
        ["planName"] = spec.PlanName,
        ["tag"] = spec.Tag,
        ["settings"] = new JsonArray([.. (spec.Settings ?? []).Select(s => (JsonNode)new JsonObject
        {
            ["subgroup"] = s.Subgroup.ToString(),
            ["setting"] = s.Setting.ToString(),
            ["ac"] = s.Ac,
            ["dc"] = s.Dc,
            ["alias"] = s.Alias,
        })]),
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new PowerActiveSchemeChange(
            Guid.Parse(json["template"]!.GetValue<string>()),
            json["planName"]!.GetValue<string>(),
            json["tag"]!.GetValue<string>(),
            json["settings"]?.AsArray().Select(s => new PlanSetting(
                Guid.Parse(s!["subgroup"]!.GetValue<string>()),
                Guid.Parse(s["setting"]!.GetValue<string>()),
                s["ac"]!.GetValue<uint>(),
                s["dc"]!.GetValue<uint>(),
                s["alias"]!.GetValue<string>())).ToList());
    }

    protected override string DescribeTarget(PowerActiveSchemeChange spec) => Loc.T("Active power plan");
    protected override string DescribeDesired(PowerActiveSchemeChange spec) => spec.PlanName;

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        return original["active"]!.GetValue<string>();
    }
}
