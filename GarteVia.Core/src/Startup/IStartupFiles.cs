using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Startup;

/// <summary>Reads the startup folders and signed-file publishers. Never writes.</summary>
public interface IStartupFiles
{
    /// <summary>File names only.</summary>
    IReadOnlyList<string> ListStartupFolder(WinPath folder);
    /// <summary>Who signed the executable a startup entry runs, or null if it could not be read.</summary>
    string? Publisher(string commandOrShortcut);
}
