using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Pages;

/// <summary>Names the tweaks a page reads from.</summary>
public interface IUsesTweaks
{
    /// <summary>
    /// The ids of the tweaks a page reads its state from.
    /// </summary>
    IEnumerable<TweakId> TweaksUsed { get; }
}
