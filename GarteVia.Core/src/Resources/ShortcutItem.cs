namespace GarteVia.Core.Resources;

/// <summary>
/// A shortcut this app can create: a label, an icon, a file name and the arguments
/// the link launches. <paramref name="FileName"/> is a bare name, not a path;
/// the caller decides which folder it is written into.
/// </summary>
public sealed record ShortcutItem(string Id, string Name, string Description, string Icon, string FileName, string Arguments = "");
