/*
 * Records, applies and undoes a change that sets or deletes one registry value. Capture stores a
 * JSON snapshot of whether the key and value existed, the nearest existing ancestor key and the
 * typed value. Restore, MatchesOriginal, IsDrifted and DescribeOriginal all read that same
 * snapshot back. Restore either writes the captured value again or deletes the value and walks
 * upward, removing empty keys until it reaches the captured ancestor. DeepestExisting is shared
 * with the list-entry handler, and Serialize and DeserializeSpec round-trip the spec with the view
 * kept in its own field.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;
using System;
using System.Text.Json.Nodes;

namespace GarteVia.Core.Changes;

/// <summary>Handles <see cref="RegistryValueChange"/> (kind <c>registry.value</c>).</summary>
public sealed class RegistryValueHandler : ChangeHandler<RegistryValueChange>, ICreatesRegistryKeys
{
    /// <inheritdoc cref="ICreatesRegistryKeys.RemoveCreatedKeysIfEmpty"/>
    public void RemoveCreatedKeysIfEmpty(ChangeSpec spec, JsonNode? original, IMachineReader reader, IMachineWriter writer)
        => CreatedRegistryKeys.RemoveIfEmpty(((RegistryValueChange)spec).Key, original, reader, writer);

    public override string Kind => RegistryValueChange.KindName;

    /// <summary>
    /// deepestExistingKey is null when not even the root path exists; Restore and
    /// HasLeftoverEmptyKey treat that null as the root (empty SubKey).
    /// </summary>
    protected override JsonNode Capture(RegistryValueChange spec, IMachineReader machine)
    {
        var reading = machine.Registry.Read(spec.Key, spec.ValueName);
        return new JsonObject
        {
            ["keyExisted"] = reading.KeyExists,
            ["deepestExistingKey"] = DeepestExisting(spec.Key, machine.Registry)?.SubKey,
            ["valueExisted"] = reading.IsPresent,
            ["value"] = reading.Value is null ? null : RegistryValueJson.ToJson(reading.Value),
        };
    }

    protected override bool CanRestoreFaithfully(RegistryValueChange spec, JsonNode original, out string? reason)
    {
        // Only a captured value whose JSON type is "OTHER" blocks a faithful restore; a missing
        // value (no "value" node) passes.
        reason = original["value"]?["type"]?.GetValue<string>() == "OTHER"
            ? Loc.T("The current value has an unusual registry type that can't be restored safely.")
            : null;
        return reason is null;
    }

    protected override bool IsApplied(RegistryValueChange spec, IMachineReader machine)
    {
        var reading = machine.Registry.Read(spec.Key, spec.ValueName);
        // With Desired null the change counts as applied whenever the value is absent, whether or
        // not its key still exists.
        return spec.Desired is not null ? Equals(reading.Value, spec.Desired) : !reading.IsPresent;
    }

    protected override bool MatchesOriginal(RegistryValueChange spec, JsonNode original, IMachineReader machine)
    {
        var reading = machine.Registry.Read(spec.Key, spec.ValueName);
        // When the value is absent, an empty key this change created and left behind still counts
        // as a difference, so the change is not reported as back to its original state.
        return ValueMatchesOriginal(reading, original) &&
               (reading.IsPresent || !HasLeftoverEmptyKey(spec, original, machine.Registry));
    }

    /// <summary>
    /// Drift means neither the desired nor the captured value holds; a leftover empty key alone is
    /// not drift, because ValueMatchesOriginal looks only at the value.
    /// </summary>
    protected override bool IsDrifted(RegistryValueChange spec, JsonNode original, IMachineReader machine)
        => !IsApplied(spec, machine) && !ValueMatchesOriginal(machine.Registry.Read(spec.Key, spec.ValueName), original);

    private static bool ValueMatchesOriginal(RegistryReading reading, JsonNode original)
        => original["valueExisted"]!.GetValue<bool>()
            ? Equals(reading.Value, RegistryValueJson.FromJson(original["value"]))
            : !reading.IsPresent;

    /// <summary>
    /// True when the nearest existing key below the one that existed at capture time is
    /// empty — a key this change created and left behind.
    /// </summary>
    private static bool HasLeftoverEmptyKey(RegistryValueChange spec, JsonNode original, IRegistryReader registry)
    {
        var deepest = original["deepestExistingKey"]?.GetValue<string>() ?? string.Empty;
        var current = spec.Key;
        // The first existing key found on the way up decides the result. Example: target A\B\C
        // with deepest A checks A\B\C, then A\B, but never A itself.
        while (current.SubKey.Length > 0 && !string.Equals(current.SubKey, deepest, StringComparison.OrdinalIgnoreCase))
        {
            if (registry.KeyExists(current))
            {
                return registry.GetValueNames(current).Count == 0 && registry.GetSubKeyNames(current).Count == 0;
            }

            var cut = current.SubKey.LastIndexOf('\\');
            current = new RegistryPath(current.Root, cut < 0 ? string.Empty : current.SubKey[..cut], current.View);
        }

        return false;
    }

    protected override void Apply(RegistryValueChange spec, IMachineWriter writer)
    {
        if (spec.Desired is null)
        {
            // The key stays in place even if deleting the value leaves it empty.
            writer.Registry.DeleteValue(spec.Key, spec.ValueName);
        }
        else
        {
            // The key is created first so that SetValue has somewhere to write when the path did
            // not exist.
            writer.Registry.CreateKey(spec.Key);
            writer.Registry.SetValue(spec.Key, spec.ValueName, spec.Desired);
        }
    }

    /// <summary>
    /// Restores the captured values. If the value originally existed, it is put back; if not,
    /// the value is deleted and the now-empty keys we created are removed, cascading as far up
    /// as they are empty.
    /// </summary>
    protected override void Restore(RegistryValueChange spec, JsonNode original, IMachineWriter writer)
    {
        if (original["valueExisted"]!.GetValue<bool>())
        {
            writer.Registry.CreateKey(spec.Key);
            writer.Registry.SetValue(spec.Key, spec.ValueName,
                RegistryValueJson.FromJson(original["value"])!);
        }
        else
        {
            writer.Registry.DeleteValue(spec.Key, spec.ValueName);
            var deepestExisting = original["deepestExistingKey"]?.GetValue<string>();
            var current = spec.Key;
            // Example: deepest Software and target Software\X\Y delete Software\X\Y, then
            // Software\X, and stop at Software. Each pass drops one segment, so the loop always
            // ends by the empty root SubKey at the latest.
            while (!string.Equals(current.SubKey, deepestExisting ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                   && current.SubKey.Length > 0)
            {
                if (!writer.Registry.DeleteKeyIfEmpty(current))
                {
                    break; // non-empty or refused: leave it and anything above it
                }

                var cut = current.SubKey.LastIndexOf('\\');
                current = new RegistryPath(current.Root, cut < 0 ? string.Empty : current.SubKey[..cut], current.View);
            }
        }
    }

    protected override JsonNode Serialize(RegistryValueChange spec) => new JsonObject
    {
        ["key"] = spec.Key.ToString(),
        ["view"] = spec.Key.View.ToString(),
        ["valueName"] = spec.ValueName,
        ["desired"] = spec.Desired is null ? null : RegistryValueJson.ToJson(spec.Desired),
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        var view = Enum.Parse<RegistryViewKind>(json["view"]!.GetValue<string>());
        // Removes any " (32-bit view)" text from the stored key; the view comes from the separate
        // "view" field instead.
        var key = RegistryPath.Parse(
            json["key"]!.GetValue<string>().Replace(" (32-bit view)", string.Empty, StringComparison.Ordinal), view);
        var valueName = json["valueName"]!.GetValue<string>();
        // A missing or JSON-null "desired" gives a null Desired, which means the value is to be
        // deleted.
        var desired = json["desired"];
        return new RegistryValueChange(key, valueName,
            desired is not null ? RegistryValueJson.FromJson(desired) : null);
    }

    protected override string DescribeTarget(RegistryValueChange spec)
    {
        // An empty value name is the key's default value.
        var name = spec.ValueName.Length == 0 ? Loc.T("(Default)") : spec.ValueName;
        return $"{spec.Key}\\{name}";
    }

    protected override string DescribeDesired(RegistryValueChange spec) => spec.Desired?.ToString() ?? Loc.T("(not set)");

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Three outcomes: the captured value's text when it existed, "(not set)" when only the key
        // existed, and "(key did not exist)" otherwise.
        return !original["valueExisted"]!.GetValue<bool>()
            ? original["keyExisted"]!.GetValue<bool>() ? Loc.T("(not set)") : Loc.T("(key did not exist)")
            : RegistryValueJson.FromJson(original["value"])!.ToString()!;
    }

    internal static RegistryPath? DeepestExisting(RegistryPath key, IRegistryReader registry)
    {
        var current = key;
        while (true)
        {
            if (registry.KeyExists(current))
            {
                return current;
            }

            // The cut index is only used after the root check. Example: A\B, then A, then the
            // root; null comes back only when the root path itself does not exist.
            var cut = current.SubKey.LastIndexOf('\\');
            if (current.SubKey.Length == 0)
            {
                return null;
            }

            current = new RegistryPath(current.Root, cut < 0 ? string.Empty : current.SubKey[..cut], current.View);
        }
    }
}
