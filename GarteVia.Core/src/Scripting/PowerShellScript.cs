namespace GarteVia.Core.Scripting;

/// <summary>A named PowerShell script that ships with the app; <see cref="Body"/> is run as it stands.</summary>
public sealed record PowerShellScript(string Name, string Body);
