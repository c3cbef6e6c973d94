namespace GarteVia.Platform.Cli;

/// <summary>
/// How the CLI's output should be presented, from how it was started.
/// </summary>
public enum CliMode
{
    /// <summary>Silent mode: no output.</summary>
    Silent,

    /// <summary>stdout piped somewhere else.</summary>
    Redirected,

    /// <summary>Started from an existing console.</summary>
    Attached,

    /// <summary>Running in a console of its own.</summary>
    Owned,
}
