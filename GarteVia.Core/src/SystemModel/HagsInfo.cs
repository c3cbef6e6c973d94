/*
 * Immutable record of three flags (supported, enabled, enabled by default), serialized to JSON
 * under snake_case property names.
 */
using System.Text.Json.Serialization;

namespace GarteVia.Core.SystemModel;

public sealed record HagsInfo(
    [property: JsonPropertyName("supported")] bool Supported,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("enabled_by_default")] bool EnabledByDefault);
