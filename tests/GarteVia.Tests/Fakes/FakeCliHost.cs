using GarteVia.Core.Cli;

namespace GarteVia.Tests.Fakes;

/// <summary>A console that keeps what was written to it, and the files it was asked to save (by folder\name).</summary>
public sealed class FakeCliHost : ICliHost
{
    public StringWriter Out { get; } = new();

    public StringWriter Error { get; } = new();

    TextWriter ICliHost.Out => Out;

    TextWriter ICliHost.Error => Error;

    public Dictionary<string, string> Files { get; } = [];

    public string WriteUserFile(string directory, string fileName, string content)
    {
        var path = directory + "\\" + fileName;
        Files.Add(path, content);
        return path;
    }
}
