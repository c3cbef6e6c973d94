using GarteVia.Core.Games;
using GarteVia.Core.Monitoring;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Detection;

/// <summary>
/// What the whole-PC report is based on. A plain record, so the logic
/// that turns it into checks is easy to test.
/// </summary>
public sealed record PrePlayFacts(
    SystemInfo System,
    bool? GameModeOn,
    IReadOnlyList<ActiveCap> Caps,
    BusyProgram? Busiest,
    IReadOnlyCollection<string>? Running = null,
    bool? BackgroundRecording = null);
