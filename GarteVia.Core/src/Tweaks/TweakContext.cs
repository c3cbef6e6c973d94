using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// What tweak code is given rather than setting up itself: the investigated machine, an optional
/// chosen value, the investigated time, the local zone and where the user's settings live.
/// </summary>
public sealed record TweakContext(
    SystemInfo System,
    IMachineReader Machine,
    string? Option = null,
    DateTimeOffset? Now = null,
    TimeZoneInfo? LocalTimeZone = null,
    WinPath? AppData = null);
