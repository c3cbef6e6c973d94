using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Profiles;

/// <summary>
/// Named profiles, one JSON file per slot, in the profiles folder
/// The stored name is preserved verbatim for display; the filename
/// and Runtime profile-id are derived from its slug (both must be
/// filesystem- and slug-safe, identically).
/// </summary>
public sealed partial class CustomProfileStore
{
    private readonly IAppDataStore store;
    private readonly AppPaths paths;

    public CustomProfileStore(IAppDataStore store, AppPaths paths)
    {
        this.store = store;
        this.paths = paths;
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Letters (any case, via Unicode classes), digits, spaces, '-', '_' — 1..40 chars.</summary>
    [GeneratedRegex(@"^[\p{L}\p{N} _-]+$")]
    private static partial Regex NameChars();

    /// <summary>Filesystem/DNS-hostile runs inside a slug ('-' deliberately excluded so 'x--' collapses to 'x').</summary>
    [GeneratedRegex(@"[^a-z0-9\p{L}]+")]
    private static partial Regex Dashes();

    public static bool IsValidName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var n = name.Trim();
        // The length check runs on the trimmed name, so "  abc  " passes; a name of only spaces
        // trims to length 0 and fails.
        if (n.Length is < 1 or > 40 || !NameChars().IsMatch(n)) return false;
        var slug = Slug(n);
        // A name made only of underscores or spaces passes the character check but slugs to empty,
        // so it is rejected here; "Con" or "lpt1 " slug to a device name and are rejected too.
        return slug.Length > 0 && !ReservedFileNames.Contains(slug);
    }

    /// <summary>Windows reserved device names, checked after slugging.</summary>
    private static readonly HashSet<string> ReservedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };

    /// <summary>The canonical slug (lower-cased, dash-joined).</summary>
    public static string Slug(string name) => Dashes().Replace(name.Trim().ToLowerInvariant(), "-").Trim('-');

    public static string NameRule => Loc.T("Use 1–40 letters, digits, spaces, dashes or underscores.");

    public IReadOnlyList<CustomProfile> List()
    {
        var list = new List<CustomProfile>();
        foreach (var file in store.ListFiles(paths.Profiles, ".json"))
        {
            var profile = Read(file);
            if (profile is not null) list.Add(profile);
        }
        return [.. list.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>Accepts the stored name or the Runtime's <c>custom:&lt;name&gt;</c> id; validates then reads the derived file.</summary>
    public CustomProfile? Find(string nameOrId)
    {
        ArgumentNullException.ThrowIfNull(nameOrId);
        // Seven is the length of "custom:", so "custom:Work" looks up "Work".
        var name = nameOrId.StartsWith("custom:", StringComparison.OrdinalIgnoreCase)
            ? nameOrId[7..] : nameOrId;
        if (!IsValidName(name)) return null;
        // Distinct names can share a slug ("My Profile" and "my_profile"), so they map to the same
        // file and a save under one replaces the other.
        return Read(paths.Profiles.Append(Slug(name) + ".json"));
    }

    public CustomProfile Save(
        string name,
        IReadOnlyList<string> tweakIds,
        IReadOnlyDictionary<string, string> options,
        DateTimeOffset now)
    {
        if (!IsValidName(name)) throw new ArgumentException(NameRule, nameof(name));
        // trim leading/trailing whitespace only; internal spaces are allowed and preserved verbatim
        var stored = name.Trim();
        // Duplicate tweak ids are dropped keeping first-seen order, compared ordinally so case
        // variants survive.
        var profile = new CustomProfile(stored, [.. tweakIds.Distinct(StringComparer.Ordinal)], options, now);
        var file = paths.Profiles.Append(Slug(name) + ".json");
        // The anonymous type's properties are camel-cased by the options, giving the "name",
        // "tweakIds", "options" and "savedUtc" keys that Read looks up.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { Schema = CustomProfile.Schema, profile.Name, profile.TweakIds, profile.Options, profile.SavedUtc }, Json);
        store.WriteAllBytesAtomic(file, bytes);
        return profile;
    }

    /// <summary>
    /// The name is not validated here, so the slug of any string chooses the file that gets the
    /// tombstone.
    /// </summary>
    public void Delete(string name)
    {
        // Write a tombstone in place rather than deleting the file.
        // Read() treats it as absent, and a later Save() replaces it.
        store.WriteAllBytesAtomic(
            paths.Profiles.Append(Slug(name) + ".json"),
            "{\"schema\":1,\"deleted\":true}"u8);
    }

    private CustomProfile? Read(WinPath file)
    {
        try
        {
            var bytes = store.ReadAllBytes(file);
            // A null read is treated as a missing file, so a profile that was never saved gives
            // null rather than throwing.
            if (bytes is null) return null;
            using var doc = JsonDocument.Parse(bytes);
            var r = doc.RootElement;
            // A deleted-tombstone (written by Delete()) must not surface as a
            // live profile — if a file has this marker, treat it as absent.
            if (r.TryGetProperty("deleted", out _)) return null;
            if (!r.TryGetProperty("name", out var nameProp)) return null;
            // A missing "tweakIds" throws KeyNotFoundException and a non-array throws
            // InvalidOperationException; both are caught below and the file is skipped. Null or
            // empty ids are dropped.
            var ids = r.GetProperty("tweakIds").EnumerateArray().Select(e => e.GetString() ?? string.Empty).Where(s => s.Length > 0).ToList();
            var options = r.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Object
                ? opts.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? string.Empty, StringComparer.Ordinal)
                : null;
            // A missing or unparsable timestamp becomes DateTimeOffset.MinValue instead of failing
            // the whole profile.
            var saved = r.TryGetProperty("savedUtc", out var s) && s.TryGetDateTimeOffset(out var dto)
                ? dto : DateTimeOffset.MinValue;
            // Name is returned as stored (no lowercasing, no slug reversal).
            return new CustomProfile(nameProp.GetString() ?? Slug(file.Name), ids, options, saved);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException) { return null; }
    }
}
