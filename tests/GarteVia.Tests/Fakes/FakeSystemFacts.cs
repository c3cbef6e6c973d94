using GarteVia.Core.SystemModel;

namespace GarteVia.Tests.Fakes;

/// <summary>A PC that reads as the facts the test gives.</summary>
public sealed class FakeSystemFacts(SystemFacts facts) : ISystemFactsSource
{
    public SystemFacts Read() => facts;
}
