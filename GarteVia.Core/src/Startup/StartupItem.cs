using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Startup;

/// <summary>A program the machine starts for whoever logs on.</summary>
public sealed record StartupItem(string Name, StartupScope Scope, string SourceText, RegistryPath ApprovalKey, string ApprovalValue, StartupState State, string Publisher, bool Caution, string? Command = null)
{
    /// <summary>
    /// The key and the value name, joined by a backslash, identify the item.
    /// </summary>
    public string Id => $"{ApprovalKey}\\{ApprovalValue}";
}
