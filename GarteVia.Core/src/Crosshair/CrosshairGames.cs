using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;

namespace GarteVia.Core.Crosshair;

/// <summary>The games the overlay shows over when it is set to show only over games.</summary>
public static class CrosshairGames
{
    /// <summary>Whether the program in front, by path or file name, is one of the known games.</summary>
    public static bool IsGame(string? program)
        => program is not null && GamePrograms.Known.Contains(GamePrograms.Canonical(DrsTarget.FileNameOf(program)));
}
