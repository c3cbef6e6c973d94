using GarteVia.Core.Abstractions;

using System.Collections.Generic;
using System.Linq;

namespace GarteVia.Core.Games;

/// <summary>Описывает игру.</summary>
public sealed record PriorityGame(string Id, string Name, string Publisher, IReadOnlyList<string> Programs, WinPath? Icon)
{
    /// <summary>Список программ через '|'.</summary>
    public string Option => string.Join('|', Programs);
}
