using GarteVia.Core.Games;
using GarteVia.Core.Hardware;
using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Detection;

/// <summary>
/// TweakId and PageKey are optional; a check without PageKey has nothing to link to, as with every
/// Good result here.
/// </summary>
public sealed record DetectionCheck(string Area, string Value, CheckStatus Status, string Advice, string? TweakId = null, string? PageKey = null);

/// <summary>Every input the device-profile checks read, taken as one snapshot.</summary>
public sealed record DetectionFacts(SystemInfo System, HardwareDetails Hardware, IReadOnlyList<MonitorInfo> Monitors, IReadOnlyList<GpuDriverKey> GpuDrivers, bool? GameModeOn, IReadOnlyList<MsiDevice> MsiDevices, DateOnly Today);

/// <summary>Every input the pre-play watch-outs read: a moment's snapshot, passed in rather than re-read.</summary>
/// <param name="Busiest">The program using the most processor right now, if anything is using any.</param>
/// <param name="Caps">Every frame cap the machine has.</param>
/// <param name="Running">The display names of the programs running right now; when null, the overlay checks are skipped.</param>
/// <param name="BackgroundRecording">The recorders running in the background, if known.</param>
public sealed record PrePlayFacts(
    SystemInfo System,
    bool? GameModeOn,
    BusyProgram? Busiest,
    IReadOnlyList<ActiveCap> Caps,
    IReadOnlyCollection<string>? Running = null,
    IReadOnlyList<RecordingApp>? BackgroundRecording = null);
