using System.Globalization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Games;

/// <summary>
/// Apex Legends gets no settings-file entry: the tweak page hands the user a
/// copy-paste for a launch option instead.
/// </summary>
public static class ApexLegends
{
    /// <summary>
    /// The fps number goes into the text before translation, so each value makes its own lookup
    /// key; invariant culture keeps digits unformatted. A zero adds a translated note that it means
    /// unlimited.
    /// </summary>
    public static string Steps(int fps)
        => Loc.T(
            $"Apex Legends has no frame-cap setting in its settings files. Add +fps_max " +
            $"{(fps == 0 ? "0" : fps.ToString(CultureInfo.InvariantCulture))} " +
            $"to its launch options: Steam › Library › right-click Apex Legends › Properties › Launch options, " +
            $"or EA app › My collection › Apex Legends › ⋯ › View properties › Advanced launch options."
        ) + (fps == 0 ? " " + "(0 means unlimited.)".T() : string.Empty);
}
