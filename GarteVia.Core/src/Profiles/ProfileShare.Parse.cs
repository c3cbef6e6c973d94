using System.Text.Json;

namespace GarteVia.Core.Profiles;

public static partial class ProfileShare
{
    /// <summary>
    /// The JSON block of a code back into a profile, in the shape <see cref="ToCode"/> writes: the name, the ids, and
    /// the options for those ids. Null when it isn't that shape or is over the limits.
    /// </summary>
    private static SharedProfile? Parse(byte[] json)
    {
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("n", out var name) || name.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("t", out var tweaks) || tweaks.ValueKind != JsonValueKind.Array
                || tweaks.GetArrayLength() > MaxTweaks)
                return null;

            var ids = new List<string>();
            foreach (var id in tweaks.EnumerateArray())
            {
                if (id.ValueKind != JsonValueKind.String || id.GetString()!.Length > MaxIdLength) return null;
                ids.Add(id.GetString()!);
            }

            // "o" is left out, or null, when the profile carried no choices.
            var options = new Dictionary<string, string>(StringComparer.Ordinal);
            if (root.TryGetProperty("o", out var chosen) && chosen.ValueKind != JsonValueKind.Null)
            {
                if (chosen.ValueKind != JsonValueKind.Object) return null;
                foreach (var option in chosen.EnumerateObject())
                {
                    if (option.Value.ValueKind != JsonValueKind.String || option.Value.GetString()!.Length > MaxOptionLength
                        || !ids.Contains(option.Name, StringComparer.Ordinal))
                        return null;
                    options[option.Name] = option.Value.GetString()!;
                }
            }
            return new SharedProfile(name.GetString()!, ids, options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
