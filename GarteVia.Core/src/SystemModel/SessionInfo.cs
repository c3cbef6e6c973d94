/*
 * Immutable record of session facts (elevation, a user mismatch flag, the interactive user name
 * and a remote flag), serialized as snake_case JSON.
 */
using System.Text.Json.Serialization;

namespace GarteVia.Core.SystemModel;

public sealed record SessionInfo(
    [property: JsonPropertyName("is_elevated")] bool IsElevated,
    [property: JsonPropertyName("user_mismatch")] bool UserMismatch,
    [property: JsonPropertyName("interactive_user_name")] string InteractiveUserName,
    [property: JsonPropertyName("is_remote")] bool IsRemote);
