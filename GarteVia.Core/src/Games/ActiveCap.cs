namespace GarteVia.Core.Games;

/// <summary>One place a game sees its framerate capped, and what it's set to.</summary>
/// <param name="Where">Where the cap lives.</param>
/// <param name="Value">The resolved value.</param>
/// <param name="Note">A short annotation shown after the value; <see langword="null"/> for none.</param>
/// <param name="IsCapping">Whether this place actually caps the framerate; <see langword="false"/> by default.</param>
/// <param name="Fps">The resolved framerate figure; <see langword="null"/> for none.</param>
/// <param name="IsVsync">Whether this place is vsync.</param>
public sealed record ActiveCap(
    string Where,
    string Value,
    string? Note = null,
    bool IsCapping = false,
    int? Fps = null,
    bool IsVsync = false);
