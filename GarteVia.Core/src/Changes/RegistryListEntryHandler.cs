using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using System;
using System.Text.Json.Nodes;

namespace GarteVia.Core.Changes;

/// <summary>
/// Edits one entry of a semicolon-separated registry list, leaving every other entry in the
/// value untouched. Captures the entry's state and, when our entry was the one that created
/// the value or the key, remembers what was there before (possibly nothing) so the restore
/// can take the value or the key back out — the same two-axis shape as
/// <see cref="RegistryValueHandler"/>.
/// </summary>
public sealed class RegistryListEntryHandler : ChangeHandler<RegistryListEntryChange>, IEffectfulChangeHandler, ICreatesRegistryKeys
{
    /// <inheritdoc cref="ICreatesRegistryKeys.RemoveCreatedKeysIfEmpty"/>
    public void RemoveCreatedKeysIfEmpty(ChangeSpec spec, JsonNode original, IMachineReader reader, IMachineWriter writer)
        => CreatedRegistryKeys.RemoveIfEmpty(((RegistryListEntryChange)spec).Key, original, reader, writer);

    public override string Kind => RegistryListEntryChange.KindName;

    /// <summary>
    /// The value's current text, or null when the value is absent or not a string.
    /// </summary>
    private static string? Text(RegistryReading reading) => (reading.Value as RegistryValue.Str)?.Value;

    /// <summary>
    /// The key and value flags plus the deepest existing key feed the cleanup in
    /// RestoreWithEffects; "entry" is null when the entry was absent, which restore reads as
    /// "remove it".
    /// </summary>
    protected override JsonNode Capture(RegistryListEntryChange spec, IMachineReader machine)
    {
        var reading = machine.Registry.Read(spec.Key, spec.ValueName);
        return new JsonObject
        {
            ["keyExisted"] = reading.KeyExists,
            ["deepestExistingKey"] =
                RegistryValueHandler.DeepestExisting(spec.Key, machine.Registry)?.SubKey,
            ["valueExisted"] = reading.IsPresent,
            ["entry"] = RegistryListEntryChange.EntryOf(Text(reading), spec.Entry),
        };
    }

    protected override bool CanRestoreFaithfully(RegistryListEntryChange spec, JsonNode original, out string? reason)
    {
        reason = null;
        return true;
    }

    /// <summary>
    /// Compared case-insensitively, so a value written as "On" still counts as applied for a
    /// desired "on".
    /// </summary>
    protected override bool IsApplied(RegistryListEntryChange spec, IMachineReader machine)
        => string.Equals(RegistryListEntryChange.EntryOf(Text(machine.Registry.Read(spec.Key, spec.ValueName)), spec.Entry),
            spec.Desired, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ours when our entry sits exactly where we left it. Comparing the whole list would flag
    /// someone else editing anything else as our drift, so only the entry is inspected.
    /// </summary>
    protected override bool MatchesOriginal(RegistryListEntryChange spec, JsonNode original, IMachineReader machine)
        => string.Equals(RegistryListEntryChange.EntryOf(Text(machine.Registry.Read(spec.Key, spec.ValueName)), spec.Entry),
            original["entry"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The base path only gets a writer, but rewriting one entry needs the current text, so this
    /// kind only works through ApplyWithEffects.
    /// </summary>
    protected override void Apply(RegistryListEntryChange spec, IMachineWriter writer)
        => throw new InvalidOperationException("registry.listEntry needs the current text; use the reader-aware path.");

    protected override void Restore(RegistryListEntryChange spec, JsonNode original, IMachineWriter writer)
        => throw new InvalidOperationException("registry.listEntry needs the current text; use the reader-aware path.");

    public JsonNode? ApplyWithEffects(ChangeSpec spec, IMachineReader reader, IMachineWriter writer)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(writer);
        var change = (RegistryListEntryChange)spec;
        var text = Text(reader.Registry.Read(change.Key, change.ValueName));
        // Created first so SetValue has a key to write into when the key was missing at capture.
        writer.Registry.CreateKey(change.Key);
        writer.Registry.SetValue(change.Key, change.ValueName,
            new RegistryValue.Str(RegistryListEntryChange.With(text, change.Entry, change.Desired)));
        // Nothing extra to record: the state Capture takes is enough to undo the edit.
        return new JsonObject();
    }

    /// <summary>
    /// Puts the entry back to what it was before our enabling. Only our own edit is ever
    /// undone: the entry is restored to its original state inside whatever text is current
    /// now, and the value or key only comes out when our edit made them and nothing was left
    /// in them — so another entry the user has added since survives.
    /// </summary>
    public void RestoreWithEffects(ChangeSpec spec, JsonNode original, IMachineReader reader, IMachineWriter writer)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(writer);
        var change = (RegistryListEntryChange)spec;
        var reading = reader.Registry.Read(change.Key, change.ValueName);
        // Passing the captured entry puts back its old value, or removes it when it was absent
        // (null).
        var remaining = RegistryListEntryChange.With(Text(reading), change.Entry, original["entry"]?.GetValue<string>());

        // Only when nothing else is left and the value did not exist before: if another entry was
        // added since, the text is non-empty and the value is kept.
        if (remaining.Length == 0 && !original["valueExisted"]!.GetValue<bool>())
        {
            // Our edit emptied a value that never existed before: take the empty value back
            // out and unwind the keys we opened.
            if (reading.IsPresent)
            {
                writer.Registry.DeleteValue(change.Key, change.ValueName);
            }

            var deepest = original["deepestExistingKey"]?.GetValue<string>() ?? string.Empty;
            var current = change.Key;
            // Walks up from the target key, stopping at the key that existed at capture time so
            // pre-existing keys are never deleted.
            while (!original["keyExisted"]!.GetValue<bool>() &&
                   current.SubKey.Length > 0 &&
                   !string.Equals(current.SubKey, deepest, StringComparison.OrdinalIgnoreCase))
            {
                // Stops at the first key that is not empty or can't be deleted, leaving it and
                // every key above it in place.
                if (!writer.Registry.DeleteKeyIfEmpty(current))
                {
                    break;
                }

                var cut = current.SubKey.LastIndexOf('\\');
                current = new RegistryPath(current.Root, cut < 0 ? string.Empty : current.SubKey[..cut], current.View);
            }

            return;
        }

        // The value still holds other entries (or existed before us): only the entry is edited;
        // the value itself is never removed just because our edit left its text empty.
        writer.Registry.CreateKey(change.Key);
        // Written even when empty if the value existed before capture, so a value that was there
        // stays there with its other entries.
        writer.Registry.SetValue(change.Key, change.ValueName, new RegistryValue.Str(remaining));
    }

    protected override JsonNode Serialize(RegistryListEntryChange spec) => new JsonObject
    {
        ["key"] = spec.Key.ToString(),
        ["value"] = spec.ValueName,
        ["entry"] = spec.Entry,
        ["desired"] = spec.Desired,
    };

    public override ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The view is always Native64 here; the serialized form holds no view.
        return new RegistryListEntryChange(
            RegistryPath.Parse(json["key"]!.GetValue<string>(), RegistryViewKind.Native64),
            json["value"]!.GetValue<string>(),
            json["entry"]!.GetValue<string>(),
            json["desired"]!.GetValue<string>());
    }

    protected override string DescribeTarget(RegistryListEntryChange spec)
        => $"{spec.Key} › {spec.ValueName}: {spec.Entry}";

    protected override string DescribeDesired(RegistryListEntryChange spec) => spec.Desired;

    public override string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // A null captured entry means the entry was absent before the change.
        return original["entry"]?.GetValue<string>() ?? Localization.Loc.T("(not set)");
    }
}
