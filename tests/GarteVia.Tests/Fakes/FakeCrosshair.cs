using GarteVia.Core.Crosshair;
using GarteVia.Presentation.Services;

namespace GarteVia.Tests.Fakes;

/// <summary>A screen overlay that takes every crosshair and key, and a tray that counts the hand-offs it is given.</summary>
public sealed class FakeCrosshair : ICrosshairOverlay, ICrosshairTrayLink
{
    public int HandOffs { get; private set; }

    public IReadOnlyList<CrosshairScreen> Screens() => [];

    public void Show(CrosshairShow show) { }

    public void Hide() { }

    public bool RegisterKey(string keys, Action pressed) => true;

    public void UnregisterKey() { }

    public void HandOff() => HandOffs++;
}
