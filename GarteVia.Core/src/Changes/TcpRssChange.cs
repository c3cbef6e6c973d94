/*
 * Defines a single machine-wide Receive Side Scaling change and its handler. Capture stores the
 * current RSS reading under "enabled", and the restore check, match test, Restore and
 * DescribeOriginal read that key. Apply and Restore set the global flag through the writer's Tcp
 * interface, and the spec serializes to just its boolean.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>Windows' Receive Side Scaling (TCP), applied to all network adapters.</summary>
public sealed record TcpRssChange(bool Enabled) : ChangeSpec
{
    public const string KindName = "tcp.rss";
    public override string Kind => KindName;
    /// <summary>
    /// The key is the constant "TCP.RSS:GLOBAL", so every TcpRssChange has the same target
    /// regardless of its Enabled value.
    /// </summary>
    public override string TargetKey => $"{KindName}:GLOBAL".ToUpperInvariant();
}

public sealed class TcpRssHandler : ChangeHandler<TcpRssChange>
{
    public override string Kind => TcpRssChange.KindName;

    protected override JsonNode Capture(TcpRssChange spec, IMachineReader machine) => new JsonObject
    {
        ["enabled"] = machine.Tcp.ReadReceiveSideScaling(),
    };

    protected override bool CanRestoreFaithfully(TcpRssChange spec, JsonNode original, out string? reason)
    {
        // A null "enabled" means the original state was not captured, so there is nothing to put
        // back.
        reason = original["enabled"] == null ? Loc.T("Windows' Receive Side Scaling setting couldn't be read.") : null;
        return reason == null;
    }

    protected override bool IsApplied(TcpRssChange spec, IMachineReader machine) => machine.Tcp.ReadReceiveSideScaling() == spec.Enabled;
    /// <summary>
    /// When nothing was captured, the right side is null, so this is true only if the current
    /// reading is also null.
    /// </summary>
    protected override bool MatchesOriginal(TcpRssChange spec, JsonNode original, IMachineReader machine) =>
        machine.Tcp.ReadReceiveSideScaling() == original["enabled"]?.GetValue<bool>();

    protected override void Apply(TcpRssChange spec, IMachineWriter writer) => writer.Tcp.SetReceiveSideScaling(spec.Enabled);
    /// <summary>
    /// Reading the value with the null-forgiving operator relies on CanRestoreFaithfully having
    /// refused a null capture.
    /// </summary>
    protected override void Restore(TcpRssChange spec, JsonNode original, IMachineWriter writer) => writer.Tcp.SetReceiveSideScaling(original["enabled"]!.GetValue<bool>());

    protected override JsonNode Serialize(TcpRssChange spec) => new JsonObject { ["enabled"] = spec.Enabled };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return new TcpRssChange(json["enabled"]!.GetValue<bool>());
    }

    protected override string DescribeTarget(TcpRssChange spec) => Loc.T("Receive Side Scaling (all network adapters)");
    protected override string DescribeDesired(TcpRssChange spec) => spec.Enabled ? Loc.T("On") : Loc.T("Off");

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // A captured boolean shows as On or Off. A missing value shows as "(unknown)".
        return original["enabled"]?.GetValue<bool>() is { } enabled ? (enabled ? Loc.T("On") : Loc.T("Off")) : Loc.T("(unknown)");
    }
}
