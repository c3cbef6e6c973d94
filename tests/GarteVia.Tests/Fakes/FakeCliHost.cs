using GarteVia.Core.Cli;

namespace GarteVia.Tests.Fakes;

/// <summary>A console that keeps what was written to it.</summary>
public sealed class FakeCliHost : ICliHost
{
    public StringWriter Out { get; } = new();

    public StringWriter Error { get; } = new();

    TextWriter ICliHost.Out => Out;

    TextWriter ICliHost.Error => Error;

    public string WriteUserFile(string directory, string fileName, string content) => throw new NotSupportedException();
}
