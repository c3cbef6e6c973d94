/*
 * Holds the two records the detection checks share: DetectionFacts bundles the machine snapshot
 * the checks read, and DetectionCheck carries one result row back.
 */
using GarteVia.Core.Games;
using GarteVia.Core.Hardware;
using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;
using GarteVia.Core.SystemModel;

namespace GarteVia.Core.Detection;

/// <summary>
/// One result row. TweakId and PageKey stay null unless given; PrePlayCheck gives its frame-cap and
/// busy-program tips a PageKey such as "fps-limiter" or "dashboard".
/// </summary>
public sealed record DetectionCheck(string Area, string Value, CheckStatus Status, string Advice, string? TweakId = null, string? PageKey = null);

/// <summary>Every input the device-profile checks read, taken as one snapshot.</summary>
public sealed record DetectionFacts(SystemInfo System, HardwareDetails Hardware, IReadOnlyList<MonitorInfo> Monitors, IReadOnlyList<GpuDriverKey> GpuDrivers, bool? GameModeOn, IReadOnlyList<MsiDevice> MsiDevices, DateOnly Today);

