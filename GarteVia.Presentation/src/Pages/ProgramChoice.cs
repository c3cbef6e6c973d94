/*
 * Pairs a display label with an optional program; a null program means the global choice.
 */
using GarteVia.Core.Apps;

namespace GarteVia.Presentation.Pages;

public sealed record ProgramChoice(string Label, string? Program)
{
    /// <summary>
    /// Only fully qualified paths yield an icon path, and the path is quoted before being parsed as
    /// a command line.
    /// </summary>
    public string? IconPath => Program is not null && System.IO.Path.IsPathFullyQualified(Program)
        ? ProgramPaths.FromCommandLine("\"" + Program + "\"")
        : null;

    public bool IsGlobal => Program is null;

    public override string ToString() => Label;
}
