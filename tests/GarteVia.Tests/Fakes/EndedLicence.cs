using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;

namespace GarteVia.Tests.Fakes;

/// <summary>A time-limited key that has ended: the PC is on Free again, and the state names the plan the key gave and
/// its last day. Every key typed in is refused.</summary>
public sealed class EndedLicence(TweakTier ended, DateOnly lastDay) : ILicenceService
{
    public LicenceState State { get; } = new(LicenceStatus.Expired, null, null, "The key has ended.", TweakTier.Free, lastDay, ended);

    public TweakTier Tier => State.Tier;

    public TweakTier? Preview { get => null; set { } }

    public LicenceVerification Activate(string key, string email) => new(LicenceCheck.NotRecognised, null, "Not recognised.");

    public void Remove() { }

    public event EventHandler? Changed { add { } remove { } }
}
