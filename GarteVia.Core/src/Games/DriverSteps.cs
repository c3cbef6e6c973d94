/*
 * Builds the ordered, localized click-by-click steps for setting a driver-level frame cap in
 * NVIDIA, AMD or Intel software. In each method an fps of 0 switches to the steps for turning the
 * limiter off.
 */
using GarteVia.Core.Localization;

namespace GarteVia.Core.Games;

public static class DriverSteps
{
    public static IReadOnlyList<string> Nvidia(int fps, string? game) =>
    [
        Loc.T("Right-click the desktop › NVIDIA Control Panel › Manage 3D settings."),
        game is null ? Loc.T("Open the Global Settings tab.") : Loc.T($"Open the Program Settings tab and pick {game} (Add it if it isn't listed)."),
        fps == 0 ? Loc.T("Set Max Frame Rate to Off, then press Apply.") : Loc.T($"Set Max Frame Rate to On, enter {fps}, then press Apply."),
        Loc.T("In the NVIDIA app instead: Graphics › Global Settings (or Program Settings) › Max Frame Rate."),
    ];

    public static IReadOnlyList<string> Amd(int fps) =>
    [
        Loc.T("Open AMD Software: Adrenalin Edition › Gaming › Graphics (or pick your game under Gaming › Games)."),
        fps == 0 ? Loc.T("Turn Frame Rate Target Control off.") : Loc.T($"Turn on Frame Rate Target Control and set it to {fps} FPS (it may be under Advanced)."),
        fps == 0
            ? Loc.T("If Radeon Chill is on, turn it off too.")
            : Loc.T($"If you don't see Frame Rate Target Control, turn on Radeon Chill and set both Minimum and Maximum FPS to {fps}."),
    ];

    public static IReadOnlyList<string> Intel(int fps) =>
    [
        Loc.T("Open Intel Graphics Software (or Arc Control) and look for a frame rate limiter under Graphics."),
        fps == 0 ? Loc.T("Turn the limiter off.") : Loc.T($"If it's there, set it to {fps} FPS."),
        Loc.T("Most Intel graphics have no driver frame limiter: use the game's own frame cap instead (Fortnite and CS2 are on this page)."),
    ];
}
