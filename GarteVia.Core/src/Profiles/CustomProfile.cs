using GarteVia.Core.Engine;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>
/// A profile the person built. Value choices are trusted only inside
/// the tweaks' finite option sets. <see cref="TweakIds"/> holds the
/// stable ids, so saving a profile never depends on what it was called.
/// </summary>
/// <param name="Options">Each tweak's chosen <see cref="TweakChoice"/> value,
/// keyed by the tweak's stable id. Tweaks not listed use their default.</param>
public sealed record CustomProfile(string Name, IReadOnlyList<string> TweakIds,
    IReadOnlyDictionary<string, string>? Options, DateTimeOffset SavedUtc)
{
    /// <summary>
    /// Version of the saved-profile format. Raise it only when the stored shape changes, so readers
    /// can tell old files from new.
    /// </summary>
    public const int Schema = 1;

    /// <summary>Stable id, for the command line and the navigation.</summary>
    public string Id => "custom:" + CustomProfileStore.Slug(Name);

    /// <summary>Whether a tweak may be saved into a profile at all. Returns
    /// false for anything that changes hardware limits, anything marked High
    /// risk, Experimental work, the BIOS-settings page and free-form values:
    /// those never ship switched on, whatever was picked before.</summary>
    public static bool CanInclude(ITweak tweak)
    {
        // A null tweak is a caller error, so fail loudly instead of reporting it as "not
        // includable".
        ArgumentNullException.ThrowIfNull(tweak);
        // Risk is compared with >=, so any level ranked above High is refused too. The category
        // check is an exclusion list: a new dangerous category added later is allowed unless it is
        // added here. Choice is optional, so a tweak with no choice passes this test.
        if (tweak.Risk >= Risk.High
            || tweak.Category is TweakCategory.HighRisk || (tweak.Flags & (TweakFlags.Experimental | TweakFlags.Advanced)) != 0
            || tweak.Choice?.FreeForm == true)
        {
            // Refused regardless of what the profile file says. ToRequest applies this same gate
            // on load, so a hand-edited file cannot bring these back.
            return false;
        }

        // Everything not excluded above may be saved. This is a deny-list, not an allow-list.
        return true;
    }

    /// <summary>The apply request this profile expands to. Unknown ids (one
    /// someone hand-edited, or one from a newer version) are dropped and
    /// reported in <see cref="CustomProfileRequest.LeftOut"/> rather than
    /// failing the whole load. Values are resolved against each tweak's own
    /// option set; a tweak whose stored value cannot be resolved is left out
    /// rather than applying something out of range.</summary>
    public CustomProfileRequest ToRequest(IReadOnlyList<ITweak> tweaks)
    {
        // Null is a programming error. An empty list is allowed, and then every stored id ends up
        // in LeftOut.
        ArgumentNullException.ThrowIfNull(tweaks);

        var ids = new List<TweakId>();
        var options = new Dictionary<TweakId, string>();
        var leftOut = new List<string>();

        // Stored order is kept in ids, so the apply order follows the profile's order. Duplicate
        // stored ids are not merged here and would be added twice.
        foreach (var raw in TweakIds)
        {
            // Both an unparseable id and a parsed id with no matching tweak become null and are
            // handled the same way below.
            var tweak = TweakId.TryParse(raw, out var parsed) ? tweaks.FirstOrDefault(t => t.Id == parsed) : null;
            // Gate again on load, not only on save. A file saved before a tweak was reclassified,
            // or edited by hand, cannot slip a refused tweak through.
            if (tweak is null || !CanInclude(tweak))
            {
                // The raw text is reported, not the parsed id, so the user sees exactly what was
                // in the file, including malformed entries.
                leftOut.Add(raw);
                continue;
            }
            if (tweak.Choice is not null)
            {
                // Options may be null, or may have no entry for this tweak. Either way stored is
                // null, and Find decides whether null means "use the default".
                var stored = Options?.GetValueOrDefault(tweak.Id.Value);
                var chosen = tweak.Choice.Find(stored);
                // A value outside the tweak's option set drops the whole tweak instead of falling
                // back, so nothing out of range is ever applied.
                if (chosen is null)
                {
                    leftOut.Add(raw);
                    continue;
                }
                // The value stored is the one from the option set, not the stored string, so only
                // values the tweak defines reach the engine.
                options[tweak.Id] = chosen.Value;
            }

            ids.Add(tweak.Id);
        }

        // An empty options map is sent as null, so a profile with no choices looks the same as one
        // saved without options. The request carries this profile's "custom:" id as its source.
        return new CustomProfileRequest(new ApplyRequest(ids, Id, options.Count > 0 ? options : null), leftOut);
    }
}

/// <summary>Outcome of <see cref="CustomProfile.ToRequest"/>: the request to
/// apply plus the ids that were left out.</summary>
public sealed record CustomProfileRequest(ApplyRequest Request, IReadOnlyList<string> LeftOut);
