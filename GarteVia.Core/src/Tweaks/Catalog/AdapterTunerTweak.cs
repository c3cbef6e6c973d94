using GarteVia.Core.Changes;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks.Catalog;

/// <summary>A network adapter's advanced (hardware) property the tuner can set.</summary>
/// <param name="Keyword">The driver keyword, as in Microsoft's standardized INF keyword list.</param>
/// <param name="Why">A plain-language note on what the property does and what is recommended.</param>
public sealed record TunerProperty(string Keyword, string Name, string Why);

// Per-adapter hardware tuning on the ACTIVE network adapter only: Receive Side Scaling, receive and
// transmit buffers and flow control, each checked against the values the driver advertises.
public sealed class AdapterTunerTweak : DeclarativeTweak
{
    /// <summary>
    /// Derived from Properties, so parsing and declared targets always follow that list.
    /// </summary>
    public static IReadOnlyList<string> TunerKeywords => [.. Properties.Select(static p => p.Keyword)];
    public override TweakChoice Choice => ChoiceDefinition;

    public override IReadOnlyList<GarteVia.Core.Engine.TargetPattern> DeclaredTargets =>
        [.. TunerKeywords.Select(static k => new GarteVia.Core.Engine.TargetPattern(("netadapter.advancedProperty:*/" +
            k.Replace("*", "%2A", StringComparison.Ordinal)).ToUpperInvariant()))];

    // Explicit assignments only: "Keyword=value" entries separated by ';'.
    public static IReadOnlyList<(string Keyword, string Value)> Parse(string? option)
    {
        if (string.IsNullOrWhiteSpace(option))
            return [];
        List<(string Keyword, string Value)> pairs = [];
        foreach (var entry in option.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var cut = entry.IndexOf('=', StringComparison.Ordinal);
            // A cut of -1 means there is no '=', and 0 means the keyword is empty. Either rejects
            // the whole option.
            if (cut <= 0)
                return [];
            var keyword = entry[..cut];
            var value = entry[(cut + 1)..];
            // Keywords are a small fixed set; values are short decimals. Anything else is refused
            // whole rather than half-applied.
            if (!TunerKeywords.Contains(keyword, StringComparer.Ordinal) || value.Length is 0 or > 10 || !value.All(char.IsAsciiDigit))
                return [];
            pairs.Add((keyword, value));
        }
        // When a keyword repeats, its first value wins. For example, "*RSS=1;*RSS=0" keeps only
        // "*RSS=1".
        return pairs.DistinctBy(static p => p.Keyword).ToList();
    }

    private static readonly TweakChoice ChoiceDefinition = new(
        Label: "Adapter settings",
        Values: [],
        FreeForm: true,
        IsValid: static o => Parse(o).Count > 0,
        Hint: "Use keyword=value pairs separated by ;, for example *RSS=1.");

    /// <summary>
    /// The value the tuner suggests for a property: Enabled for RSS when the driver allows it, the
    /// highest advertised value for the buffer sizes, otherwise none.
    /// </summary>
    public static string? Recommended(AdvancedProperty property)
    {
        ArgumentNullException.ThrowIfNull(property);
        return property.Keyword switch
        {
            "*RSS" when property.ValidRegistryValues.Count is 0 || property.ValidRegistryValues.Contains("1") => "1",
            "*ReceiveBuffers" or "*TransmitBuffers" when property.ValidRegistryValues.Count > 0 =>
                property.ValidRegistryValues.OrderByDescending(static v => long.TryParse(v, out var n) ? n : 0).First(),
            _ => null,
        };
    }

    /// <summary>
    /// Only explicit assignments are applied. Recommended is not used here, so nothing is filled in
    /// automatically.
    /// </summary>
    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        // No active adapter that is present: nothing to tune.
        if (context.System.Network is not { Blocker: null, Active: { } active } ||
            context.Machine.Network.IsPresent(active.InterfaceGuid) is false)
            return [];
        List<ChangeSpec> changes = [];
        foreach (var wanted in Parse(context.Option))
        {
            // Every call reads the property live from the active adapter, so the driver's current
            // list of valid values decides what gets applied.
            var property = context.Machine.Network.ReadAdvanced(active.InterfaceGuid, wanted.Keyword);
            // Driver does not expose this property, or doesn't advertise the value: no change rather than an error.
            if (property is null || (property.ValidRegistryValues.Count > 0 && !property.ValidRegistryValues.Contains(wanted.Value, StringComparer.Ordinal)))
                continue;
            // The lookup in Properties always finds the keyword, because Parse only accepts
            // keywords taken from that list.
            changes.Add(new NetAdapterAdvancedChange(active.InterfaceGuid, wanted.Keyword, wanted.Value, Properties.First(p => p.Keyword == wanted.Keyword).Name));
        }
        return changes;
    }

    /// <summary>The properties the tuner offers, with a plain-language note for each.</summary>
    public static IReadOnlyList<TunerProperty> Properties { get; } =
    [
        new("*RSS", "Receive Side Scaling", "Spreads network work over several processor cores. Recommended: Enabled."),
        new("*ReceiveBuffers", "Receive buffers", "More buffers mean fewer dropped packets during bursts. Recommended: the highest the driver offers."),
        new("*TransmitBuffers", "Transmit buffers", "Same, for sending. Recommended: the highest the driver offers."),
        new("*FlowControl", "Flow control", "Lets a busy switch pause your adapter. Leave it as it is unless you know you need it."),
    ];
}
