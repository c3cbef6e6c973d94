/*
 * Handles NVIDIA driver profile DWORD settings through the effectful path: ApplyWithEffects and
 * RestoreWithEffects do the writing, while plain Apply and Restore throw. Capture records whether
 * the setting is stored in the target's profile, its value, whether that value is NVIDIA's preset,
 * and the inherited value otherwise; the drift checks and DescribeOriginal read those same keys.
 * ApplyWithEffects backs up the profiles, then either deletes or sets the setting and returns the
 * created profile's name, which RestoreWithEffects later uses to delete that profile. ValueText
 * turns setting ids and values into readable text for the describe methods.
 */
using System.Globalization;
using System.Text.Json.Nodes;

using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

public sealed class NvidiaDrsHandler : IEffectfulChangeHandler
{
    public string Kind => NvidiaDrsChange.KindName;

    public JsonNode Capture(ChangeSpec spec, IMachineReader machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var change = (NvidiaDrsChange)spec;
        DrsReading reading = machine.Nvidia.Read(change.Target, change.SettingId);
        // "value" and "inherited" never both hold a number: a value stored in this profile goes
        // under "value", and one resolved from elsewhere goes under "inherited". "predefined" can
        // only be true for a stored value. For example, a program profile without the setting
        // while Global holds 60 gives setHere false, value null and inherited 60.
        return new JsonObject
        {
            ["settingId"] = change.SettingId,
            ["profileFound"] = reading.ProfileFound,
            ["profileName"] = reading.ProfileName,
            ["setHere"] = reading.SetHere,
            ["value"] = reading.SetHere ? reading.Value : null,
            ["predefined"] = reading.SetHere && reading.IsPredefinedValue,
            ["inherited"] = reading.SetHere ? null : reading.Value
        };
    }

    public bool CanRestoreFaithfully(ChangeSpec spec, JsonNode original, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Only a stored value that the driver didn't report blocks a faithful restore. An absent
        // setting needs no value, because RestoreWithEffects deletes it.
        reason = original["setHere"]!.GetValue<bool>() && original["value"] is null
            ? Loc.T("The NVIDIA driver didn't report the current value, so it couldn't be backed up.")
            : null;
        return reason is null;
    }

    public bool IsApplied(ChangeSpec spec, IMachineReader machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var change = (NvidiaDrsChange)spec;
        DrsReading reading = machine.Nvidia.Read(change.Target, change.SettingId);

        if (change.Value is not { } value)
        {
            // Removal: "applied" means this profile no longer overrides the value, i.e.
            // nothing here, or here what the driver would resolve anyway (NVIDIA's own preset).
            return !reading.SetHere || reading.IsPredefinedValue;
        }

        // Setting a value counts as applied only when this profile itself stores exactly that
        // value; an equal value inherited from elsewhere doesn't count.
        return reading.SetHere && reading.Value == value;
    }

    public bool MatchesOriginal(ChangeSpec spec, JsonNode original, IMachineReader machine)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(machine);
        var change = (NvidiaDrsChange)spec;
        DrsReading reading = machine.Nvidia.Read(change.Target, change.SettingId);

        if (!original["setHere"]!.GetValue<bool>())
        {
            // The original had no value here: drift is something being there now.
            return !reading.SetHere;
        }

        // All three must match. A value that is numerically equal but is now stored explicitly
        // instead of as NVIDIA's preset, or the reverse, therefore counts as different.
        return reading.SetHere
            && reading.Value == original["value"]!.GetValue<uint>()
            && reading.IsPredefinedValue == original["predefined"]!.GetValue<bool>();
    }

    /// <summary>
    /// Drift means the state is neither the desired one nor the captured one, so a setting that is
    /// back at its captured state isn't reported as drift.
    /// </summary>
    public bool IsDrifted(ChangeSpec spec, JsonNode original, IMachineReader machine)
        => !IsApplied(spec, machine) && !MatchesOriginal(spec, original, machine);

    // The effectful impl does the work; the engine never calls these.
    public void Apply(ChangeSpec spec, IMachineWriter writer)
        => throw new InvalidOperationException("nvidia.drs records the profile it creates; the engine calls the effectful path.");

    public void Restore(ChangeSpec spec, JsonNode original, IMachineWriter writer)
        => throw new InvalidOperationException("nvidia.drs records the profile it creates; the engine calls the effectful path.");

    public JsonNode ApplyWithEffects(ChangeSpec spec, IMachineReader? reader, IMachineWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        var change = (NvidiaDrsChange)spec;
        // The profiles are backed up before anything is touched.
        string? profilesBackup = writer.Nvidia.BackUpProfiles();
        // A null Value means removal: the setting is deleted and no profile is created. The
        // returned createdProfile is then null, so restore has no profile to delete.
        if (change.Value is not { } value)
        {
            writer.Nvidia.DeleteSetting(change.Target, change.SettingId);
            return new JsonObject { ["createdProfile"] = null, ["profilesBackup"] = profilesBackup };
        }

        // Global targets pass no profile name. For a program target, CreateProfileName is passed
        // along, and whatever name SetDword returns is recorded so RestoreWithEffects can delete
        // that profile later.
        string? createdProfile = writer.Nvidia.SetDword(
            change.Target, change.SettingId, value,
            change.Target.IsGlobal ? null : change.CreateProfileName);
        return new JsonObject { ["createdProfile"] = createdProfile, ["profilesBackup"] = profilesBackup };
    }

    public void RestoreWithEffects(ChangeSpec spec, JsonNode original, IMachineReader? reader, IMachineWriter writer)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(writer);
        var change = (NvidiaDrsChange)spec;

        // Only an explicitly stored, non-preset value is written back. It is written with no
        // profile name, so restoring never asks for a new profile.
        if (original["setHere"]!.GetValue<bool>() && !original["predefined"]!.GetValue<bool>())
        {
            // Re-set the captured value rather than deleting it.
            writer.Nvidia.SetDword(change.Target, change.SettingId, original["value"]!.GetValue<uint>(), null);
        }
        else
        {
            // Nothing here before, or only NVIDIA's own preset: deleting is the faithful
            // restore — it was never stored as a value, so neither may it be here now.
            writer.Nvidia.DeleteSetting(change.Target, change.SettingId);
        }

        // Only a profile that wasn't there before, and only if it was actually created this
        // round-trip (a self-made or pre-existing one isn't ours to delete).
        if (original["effects"]?["createdProfile"]?.GetValue<string>() is { } createdName
            && change.Target.Program is { } program)
        {
            // Runs after the setting itself has been restored. The name is read from an "effects"
            // object shaped like ApplyWithEffects' result, and a target without a Program deletes
            // nothing.
            writer.Nvidia.DeleteCreatedProfile(createdName, program);
        }
    }

    public JsonNode SerializeSpec(ChangeSpec spec)
    {
        var change = (NvidiaDrsChange)spec;
        // Only program and ownProfile describe the target, so DeserializeSpec rebuilds the target
        // from those two keys. A null Value is written as JSON null and reads back as null,
        // meaning removal.
        var json = new JsonObject
        {
            ["program"] = change.Target.Program,
            ["settingId"] = change.SettingId,
            ["value"] = change.Value,
            ["settingName"] = change.SettingName
        };
        // Omitted when false.
        if (change.Target.OwnProfile)
            json["ownProfile"] = true;
        return json;
    }

    public ChangeSpec DeserializeSpec(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // A missing ownProfile key reads as false, matching SerializeSpec, which omits the key
        // when it is false. settingId and settingName are required: the ! lets a missing one throw
        // in GetValue.
        return new NvidiaDrsChange(
            new DrsTarget(json["program"]?.GetValue<string>())
            {
                OwnProfile = json["ownProfile"]?.GetValue<bool>() ?? false
            },
            json["settingId"]!.GetValue<uint>(),
            json["value"]?.GetValue<uint>(),
            json["settingName"]!.GetValue<string>());
    }

    /// <summary>
    /// Where the value lives: the part of NVIDIA Control Panel it's edited in.
    /// </summary>
    public string DescribeTarget(ChangeSpec spec)
    {
        var change = (NvidiaDrsChange)spec;
        // For a program target, this yields "NVIDIA Control Panel › Program settings › " plus the
        // target's display name, then " › " and the translated setting name.
        string placement = change.Target.IsGlobal
            ? Loc.T("Global settings")
            : Loc.T($"Program settings › {change.Target.DisplayName}");
        return Loc.T($"NVIDIA Control Panel › {placement} › {Loc.T(change.SettingName)}");
    }

    public string DescribeDesired(ChangeSpec spec)
    {
        var change = (NvidiaDrsChange)spec;
        return change.Value is { } value
            ? ValueText(change.SettingId, value)
            : Loc.T("NVIDIA's default (not set here)");
    }

    public string DescribeOriginal(JsonNode original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // An original without a settingId falls back to MaxFrameRate's wording in ValueText.
        uint id = original["settingId"]?.GetValue<uint>() ?? NvidiaSettingIds.MaxFrameRate;
        if (!original["setHere"]!.GetValue<bool>())
        {
            // Not overridden here — which is how most settings sit, global included.
            uint? inherited = original["inherited"]?.GetValue<uint>();
            // Only an explicit false for profileFound gives the no-profile text. Otherwise an
            // inherited value is shown as Global's, and when there is none the text is "(not
            // set)".
            return original["profileFound"]?.GetValue<bool>() == false
                ? Loc.T("(no NVIDIA profile for this program; Global applies)")
                : inherited is { } value ? Loc.T($"(not set here; Global: {ValueText(id, value)})")
                                         : Loc.T("(not set)");
        }

        // A stored value is shown through ValueText and tagged as NVIDIA's preset when Capture
        // marked it predefined.
        string text = ValueText(id, original["value"]!.GetValue<uint>());
        return original["predefined"]!.GetValue<bool>() ? Loc.T($"{text} (NVIDIA's preset)") : text;
    }

    /// <summary>A well-known driver value's word, or its hex for values without one.</summary>
    public static string ValueText(uint settingId, uint value)
    {
        // Each known setting maps its known values to words. Any other setting id falls back to
        // Hex, as does any value a case doesn't list, except in cases that format every value.
        switch (settingId)
        {
            case NvidiaSettingIds.MaxFrameRate: // Frame rate limit
                return value == 0
                    ? Loc.T("Off")
                    : Loc.T($"{value.ToString(CultureInfo.InvariantCulture)} FPS");
            case NvidiaSettingIds.MaxPrerenderedFrames: // Pre-rendered frames
                // Values from 2 upward pass the count along with singular and plural text; for
                // example, 3 comes with "3 pre-rendered frames" as the plural.
                return value switch
                {
                    0 => Loc.T("Off (the game decides)"),
                    1 => Loc.T("On (1 pre-rendered frame)"),
                    _ => Loc.T(value,
                        $"{value.ToString(CultureInfo.InvariantCulture)} pre-rendered frame",
                        $"{value.ToString(CultureInfo.InvariantCulture)} pre-rendered frames")
                };
            case NvidiaSettingIds.PowerManagementMode: // Power management mode
                return value switch
                {
                    0 => Loc.T("Adaptive"),
                    1 => Loc.T("Prefer maximum performance"),
                    2 => Loc.T("Driver controlled"),
                    3 => Loc.T("Prefer consistent performance"),
                    4 => Loc.T("Prefer minimum power"),
                    5 => Loc.T("Optimal power"),
                    _ => Hex(value)
                };
            case NvidiaSettingIds.VerticalSync: // Vertical sync
                return value switch
                {
                    NvidiaSettingIds.VerticalSyncApplication => Loc.T("Use the 3D application setting"),
                    NvidiaSettingIds.VerticalSyncForceOff => Loc.T("Off"),
                    NvidiaSettingIds.VerticalSyncForceOn => Loc.T("On"),
                    NvidiaSettingIds.VerticalSyncHalf => Loc.T("On at half the refresh rate"),
                    NvidiaSettingIds.VerticalSyncThird => Loc.T("On at a third of the refresh rate"),
                    NvidiaSettingIds.VerticalSyncQuarter => Loc.T("On at a quarter of the refresh rate"),
                    NvidiaSettingIds.VerticalSyncFast => Loc.T("Fast"),
                    _ => Hex(value)
                };
            case NvidiaSettingIds.ShaderCacheSize: // Cache size
                // The unlimited marker is checked first. Otherwise whole multiples of 1024 are
                // shown in GB and everything else in MB, so 4096 gives "4 GB" and 1536 gives "1536
                // MB".
                return value == NvidiaSettingIds.ShaderCacheUnlimited ? Loc.T("Unlimited")
                     : value >= 1024 && value % 1024 == 0
                         ? Loc.T($"{(value / 1024).ToString(CultureInfo.InvariantCulture)} GB")
                         : Loc.T($"{value.ToString(CultureInfo.InvariantCulture)} MB");
            case NvidiaSettingIds.TransparencySupersampling: // Antialiasing replay mode
                return value switch
                {
                    0 => Loc.T("Off"),
                    NvidiaSettingIds.TransparencySupersamplingAll => "AA_MODE_REPLAY_MODE_ALL",
                    _ => Hex(value)
                };
            case NvidiaSettingIds.DriverControlledLodBias:
                return value switch
                {
                    0 => Loc.T("Off"),
                    1 => Loc.T("On"),
                    _ => Hex(value)
                };
            case NvidiaSettingIds.LodBias: // Texture filtering - LOD bias
                return NvidiaSettingIds.LodBiasText(value);
            case NvidiaSettingIds.TextureFilteringQuality: // Texture filtering - Quality
                return value switch
                {
                    0 => Loc.T("Quality"),
                    NvidiaSettingIds.TextureFilteringPerformance => Loc.T("Performance"),
                    NvidiaSettingIds.TextureFilteringHighPerformance => Loc.T("High performance"),
                    NvidiaSettingIds.TextureFilteringHighQuality => Loc.T("High quality"),
                    _ => Hex(value)
                };
            default:
                return Hex(value);
        }
    }

    /// <summary>
    /// Eight uppercase hex digits with a 0x prefix, so 255 becomes "0x000000FF".
    /// </summary>
    private static string Hex(uint value)
        => "0x" + value.ToString("X8", CultureInfo.InvariantCulture);
}
