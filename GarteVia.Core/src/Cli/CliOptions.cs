namespace GarteVia.Core.Cli;

/// <summary>The parsed command line: the chosen action, the raw arguments and any usage error.</summary>
public sealed record CliParseResult(CliAction Action, IReadOnlyList<string> Arguments, string? Error)
{
    /// <summary>True when we should start the graphical app.</summary>
    public bool IsGui => Action == CliAction.Gui && Error is null;
}

/// <summary>What the user agreed to on the command line. Default is "not agreed", on purpose.</summary>
public sealed record CliConsent(
    bool Yes,
    IReadOnlySet<string> AcceptHighRisk,
    bool ContinueWithoutRestorePoint,
    bool EnableSystemProtection,
    bool RestoreChanged);
