/*
 * Immutable record of the boot mode and an optional boot config reading, serialized as snake_case
 * JSON.
 */
using System.Text.Json.Serialization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.SystemModel;

public sealed record BootInfo(
    [property: JsonPropertyName("mode")] BootMode Mode,
    [property: JsonPropertyName("config")] BootConfigReading? Config = null)
{
    /// <summary>
    /// Any mode other than Normal reports true.
    /// </summary>
    [JsonPropertyName("is_safe_mode")] public bool IsSafeMode => Mode != BootMode.Normal;
}
