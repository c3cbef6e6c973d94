using System;
using System.Collections.Generic;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Journal;
using GarteVia.Core.Machine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Engine;

/// <summary>Every collaborator the engine needs, injected.</summary>
/// <param name="Lock">Serialises whole runs.</param>
/// <param name="Boot">Reports the last boot time.</param>
/// <param name="CurrentUserSid">Whoever is signed in now.</param>
public sealed record EngineDependencies(
    IReadOnlyList<ITweak> Tweaks,
    Func<SystemInfo> System,
    IMachineReader Reader,
    IMachineWriter? Writer,
    JournalStore Journal,
    IEngineLock Lock,
    IConfirmationService Confirmations,
    IRestorePointService RestorePoints,
    IFeatureGate Licence,
    IBootTimeProvider Boot,
    TimeProvider Time,
    string CurrentUserSid,
    IEngineLog? Log = null,
    EngineOptions? Options = null,
    IDataDirectory? DataDirectory = null,
    IDnsChecks? DnsChecks = null,
    IServicingState? Servicing = null,
    IBitLocker? BitLocker = null,
    IRestarter? Restarter = null);
