/*
 * Converts registry values to and from JSON objects whose "type" string names the registry kind,
 * so a value round-trips with its kind. ToJson picks the JSON shape from the value's subtype, and
 * FromJson reads "type" first and then parses "value" to match it. DWORD is stored as a JSON
 * number and QWORD as decimal text. Binary and unrecognised kinds are stored as Base64, and
 * unrecognised kinds also keep their raw kind number under "rawType".
 */
using GarteVia.Core.Abstractions;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace GarteVia.Core.Changes;

/// <summary>
/// Serializes a <see cref="RegistryValue"/> as <c>{ "type": "REG_DWORD", "value": 1 }</c>, so
/// its kind is part of the value's identity.
/// </summary>
public static class RegistryValueJson
{
    /// <summary>
    /// Any RegistryValue subtype not matched below throws NotSupportedException carrying the
    /// subtype's name.
    /// </summary>
    public static JsonObject ToJson(RegistryValue value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return value switch
        {
            RegistryValue.DWord dword => new JsonObject
            {
                ["type"] = "REG_DWORD",
                ["value"] = dword.Value,
            },
            RegistryValue.QWord qword => new JsonObject
            {
                ["type"] = "REG_QWORD",
                // A JSON number can't hold most QWord values; keep them exact as text.
                ["value"] = qword.Value.ToString(CultureInfo.InvariantCulture),
            },
            RegistryValue.Str str => new JsonObject
            {
                ["type"] = "REG_SZ",
                ["value"] = str.Value,
            },
            RegistryValue.ExpandStr expand => new JsonObject
            {
                ["type"] = "REG_EXPAND_SZ",
                ["value"] = expand.Value,
            },
            RegistryValue.MultiStr multi => new JsonObject
            {
                ["type"] = "REG_MULTI_SZ",
                ["value"] = new JsonArray(multi.Values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()),
            },
            RegistryValue.Bin bin => new JsonObject
            {
                ["type"] = "REG_BINARY",
                ["value"] = Convert.ToBase64String(bin.Bytes.AsSpan()),
            },
            RegistryValue.Other other => new JsonObject
            {
                ["type"] = "OTHER",
                ["rawType"] = other.RawType,
                ["value"] = Convert.ToBase64String(other.Bytes.AsSpan()),
            },
            _ => throw new NotSupportedException(value.GetType().Name),
        };
    }

    public static RegistryValue FromJson(JsonNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        // A missing "type" or "value" property throws here through the null-forgiven dereference,
        // and a JSON kind that doesn't match (such as a number where text is expected) throws from
        // GetValue.
        string type = node["type"]!.GetValue<string>();
        var value = node["value"]!;

        // For example, "REG_QWORD" with "18446744073709551615" parses to ulong.MaxValue, while a
        // bare JSON number there fails because GetValue<string> needs text.
        return type switch
        {
            "REG_DWORD" => new RegistryValue.DWord(value.GetValue<uint>()),
            "REG_QWORD" => new RegistryValue.QWord(ulong.Parse(
                value.GetValue<string>(), CultureInfo.InvariantCulture)),
            "REG_SZ" => new RegistryValue.Str(value.GetValue<string>()),
            "REG_EXPAND_SZ" => new RegistryValue.ExpandStr(value.GetValue<string>()),
            "REG_MULTI_SZ" => new RegistryValue.MultiStr(ImmutableCollectionsMarshal.AsImmutableArray(value.AsArray()
                .Select(x => x!.GetValue<string>()).ToArray())),
            "REG_BINARY" => new RegistryValue.Bin(ImmutableCollectionsMarshal.AsImmutableArray(
                Convert.FromBase64String(value.GetValue<string>()).ToArray())),
            "OTHER" => new RegistryValue.Other(
                node["rawType"]!.GetValue<int>(),
                System.Collections.Immutable.ImmutableArray.Create(
                    Convert.FromBase64String(value.GetValue<string>()))),
            _ => throw new FormatException($"Unknown registry value type '{type}'."),
        };
    }
}
