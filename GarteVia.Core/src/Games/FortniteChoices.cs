using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarteVia.Core.Games;

/// <summary>
/// The Fortnite settings the tweak writes; a null leaves that setting as the file has it. Stored as the tweak's
/// option in JSON.
/// </summary>
public sealed record FortniteChoices(
    int? FrameRateLimit = null,
    bool? VSync = null,
    int? WindowMode = null,
    bool? PerformanceRendering = null,
    int? ViewDistance = null,
    int? OtherQuality = null,
    bool? PerformanceMeshes = null)
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Nothing would be written.</summary>
    public bool IsEmpty => this == new FortniteChoices();

    /// <summary>The option string this is stored as.</summary>
    public string ToOption() => JsonSerializer.Serialize(this, Json);

    /// <summary>The choices an option string holds; null when it is blank or not such a string.</summary>
    public static FortniteChoices? FromOption(string? option)
    {
        if (string.IsNullOrWhiteSpace(option)) return null;
        try
        {
            return JsonSerializer.Deserialize<FortniteChoices>(option, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
