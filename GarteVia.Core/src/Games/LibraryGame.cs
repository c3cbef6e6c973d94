using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Games;

/// <summary>An installed game found on this machine, with the programs it runs as.</summary>
public sealed record LibraryGame(string Name, string Source, IReadOnlyList<string> Programs, WinPath? Icon);
