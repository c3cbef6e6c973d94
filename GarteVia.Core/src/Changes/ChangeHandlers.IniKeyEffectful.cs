/*
 * Exposes the INI key handler through the effectful interface by forwarding most members to a
 * private IniKeyHandler. ApplyWithEffects and RestoreWithEffects are the only members with their
 * own logic. They call IniKeyHandler.Write with both the reader and the writer, because the inner
 * handler's Apply and Restore throw.
 */
using System.Text.Json.Nodes;
using GarteVia.Core.Games;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// The same handler, with the reader.
/// </summary>
public sealed class IniKeyEffectfulHandler : IEffectfulChangeHandler
{
    /// <summary>
    /// The inner handler holds no state, so one instance serves every call.
    /// </summary>
    private readonly IniKeyHandler _inner = new();

    public string Kind => _inner.Kind;
    public JsonNode Capture(ChangeSpec spec, IMachineReader machine) => _inner.Capture(spec, machine);
    public bool CanRestoreFaithfully(ChangeSpec spec, JsonNode original, out string? reason)
        => _inner.CanRestoreFaithfully(spec, original, out reason);
    public bool IsApplied(ChangeSpec spec, IMachineReader machine) => _inner.IsApplied(spec, machine);
    public bool MatchesOriginal(ChangeSpec spec, JsonNode original, IMachineReader machine)
        => _inner.MatchesOriginal(spec, original, machine);
    public bool IsDrifted(ChangeSpec spec, JsonNode original, IMachineReader machine)
        => _inner.IsDrifted(spec, original, machine);

    // The fallback paths don't know the reader, and must never be used for this kind.
    public void Apply(ChangeSpec spec, IMachineWriter writer) => _inner.Apply(spec, writer);
    /// <summary>
    /// Like Apply above, this reaches IniKeyHandler.Restore, which always throws
    /// InvalidOperationException.
    /// </summary>
    public void Restore(ChangeSpec spec, JsonNode original, IMachineWriter writer) => _inner.Restore(spec, original, writer);

    public JsonNode SerializeSpec(ChangeSpec spec) => _inner.SerializeSpec(spec);
    public ChangeSpec DeserializeSpec(JsonNode json) => _inner.DeserializeSpec(json);
    public string DescribeTarget(ChangeSpec spec) => _inner.DescribeTarget(spec);
    public string DescribeDesired(ChangeSpec spec) => _inner.DescribeDesired(spec);
    public string DescribeOriginal(JsonNode original) => _inner.DescribeOriginal(original);

    public JsonNode ApplyWithEffects(ChangeSpec spec, IMachineReader reader, IMachineWriter writer)
    {
        // Any other spec type throws InvalidCastException here.
        var change = (IniKeyChange)spec;
        // The desired value is formatted by its codec before it is written. The empty object
        // returned means no extra data is kept.
        IniKeyHandler.Write(change, reader, writer, IniCodecs.Format(change.Codec, change.Value));
        return new JsonObject();
    }

    public void RestoreWithEffects(ChangeSpec spec, JsonNode original, IMachineReader reader, IMachineWriter writer)
    {
        ArgumentNullException.ThrowIfNull(original);
        var change = (IniKeyChange)spec;
        // If the key existed, its captured raw value is written back unchanged. Otherwise a null
        // value makes Write remove the key. Either way Write throws if the game is running or the
        // file is now missing.
        var value = original["keyExists"]!.GetValue<bool>()
            ? original["value"]!.GetValue<string>()
            : null;
        IniKeyHandler.Write(change, reader, writer, value);
    }
}
