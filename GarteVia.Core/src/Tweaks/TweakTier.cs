namespace GarteVia.Core.Tweaks;

/// <summary>Which release a tweak is visible in and selectable by, ordered Free &lt; Plus &lt; Premium.</summary>
public enum TweakTier
{
    /// <summary>
    /// Ordered Free, Plus, Premium, so tiers compare by value. Keep this order.
    /// </summary>
    Free,
    Plus,
    Premium,
}
