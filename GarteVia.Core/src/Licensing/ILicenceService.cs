using GarteVia.Core.Engine;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// Licence and unlock state as the rest of the application sees it.
/// </summary>
public interface ILicenceService : IFeatureGate
{
    /// <summary>
    /// This is the snapshot the interface reads. Since Changed fires when the licence state
    /// changes, readers should re-read it in that handler rather than cache it.
    /// </summary>
    LicenceState State { get; }

    /// <summary>
    /// Read the licence again; does nothing unless an implementation overrides it.
    /// </summary>
    void Refresh() { }

    /// <summary>
    /// How long the buyer still has, or <c>null</c> when the licence never lapses or there is
    /// no licence at all.
    /// </summary>
    TimeSpan? TimeLeft => null;

    /// <summary>
    /// The full licence key, verbatim, or <c>null</c> when there is none to give.
    /// </summary>
    string? KeyForServer() => null;

    /// <summary>
    /// A tier to treat as unlocked ahead of <see cref="State"/>, or <c>null</c> for none.
    /// </summary>
    TweakTier? Preview { get; set; }

    /// <summary>
    /// Accepts a key and an email and stores the licence when the pair holds up.
    /// </summary>
    /// <param name="key">The licence text as it was typed or pasted.</param>
    /// <param name="email">
    /// The email the purchase was made under, compared against the fingerprint the key itself
    /// carries (see <see cref="LicenceFormat.EmailHash"/>).
    /// </param>
    /// <returns>Whether the pair held up.</returns>
    LicenceVerification Activate(string key, string email);

    /// <summary>
    /// Removes the licence from this machine, leaving the free experience in effect.
    /// </summary>
    void Remove();

    /// <summary>
    /// Fires when the licence state changes.
    /// </summary>
    event EventHandler? Changed;
}
