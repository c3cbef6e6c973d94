using System;
using System.Linq;
using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;

namespace GarteVia.Core.Crosshair;

/// <summary>
/// A game the on-screen crosshair can switch by, recognised by the programs that run it.
/// </summary>
/// <param name="Name">the game's name.</param>
/// <param name="Programs">the programs that run the game.</param>
/// <param name="Crosshair">the crosshair to show for it.</param>
public sealed record CrosshairGameProfile(string Name, System.Collections.Generic.IReadOnlyList<string> Programs, string Crosshair)
{
    /// <summary>
    /// Whether <paramref name="program"/> is one of this game's programs, compared by canonical file name.
    /// </summary>
    public bool Matches(string? program) => program is not null
                                           && Programs.Any(p => string.Equals(GamePrograms.Canonical(DrsTarget.FileNameOf(p)), GamePrograms.Canonical(DrsTarget.FileNameOf(program)),
                                                              StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// A game offered for choosing, with the programs that run it.
/// </summary>
public sealed record CrosshairGameChoice(string Name, System.Collections.Generic.IReadOnlyList<string> Programs)
{
    /// <summary>
    /// Lists that show a game choice by its string show only its name.
    /// </summary>
    public override string ToString() => Name;
}
