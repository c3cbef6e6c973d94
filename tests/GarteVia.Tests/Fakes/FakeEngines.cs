using GarteVia.Core.Cli;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Timing;

namespace GarteVia.Tests.Fakes;

/// <summary>The command line's engine factory over the engine the test builds, with the confirmations each
/// command passes; the licence agreement counts as accepted.</summary>
public sealed class FakeEngines(Func<IConfirmationService, TweakEngine> create, SystemInfo system) : ICliEngineFactory
{
    public TweakEngine Create(IConfirmationService confirmations, bool readOnly, bool ignoreOsGate = false) => create(confirmations);

    public SystemInfo System() => system;

    public bool EulaAccepted => true;

    public ITimerResolution? Timer { get; init; }

    public ISleepProbe? SleepProbe { get; init; }
}
