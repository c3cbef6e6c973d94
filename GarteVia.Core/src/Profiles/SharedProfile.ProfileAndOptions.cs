using GarteVia.Core.Actions;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Profiles;

/// <summary>
/// What a code looks like once it is opened: the profile, and the dashboard choices it carried.
/// </summary>
public sealed record SharedProfile(CustomProfile Profile, IReadOnlyDictionary<string, string> Options);
