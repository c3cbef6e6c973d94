using System.Collections.Generic;

namespace GarteVia.Core.Tweaks;

/// <summary>One game to look for, with the short names and folder hints people actually use for it.</summary>
/// <param name="name">The name to show and hand back.</param>
/// <param name="alsoCalled">Other names the game goes by.</param>
public sealed class GameTitle(string name, params string[] alsoCalled)
{
    /// <summary>The game's name.</summary>
    public string Name { get; } = name;

    /// <summary>Short names and hints for the game.</summary>
    public IReadOnlyList<string> AlsoCalled { get; } = alsoCalled;

    /// <summary>The title itself, so the list box (and anything else that just
    /// formats the item) shows the name rather than a type identifier.</summary>
    public override string ToString() => Name;
}
