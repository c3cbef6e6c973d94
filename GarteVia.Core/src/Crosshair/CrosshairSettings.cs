using System.Text.Json.Serialization;

namespace GarteVia.Core.Crosshair;

/// <summary>
/// Every crosshair option in one value.
/// </summary>
public sealed record CrosshairSettings
{
    /// <summary>Whether the crosshair is shown.</summary>
    public bool On { get; init; }

    /// <summary>The normal crosshair, a preset's Id or the name of a saved one.</summary>
    public string Selected { get; init; } = CrosshairPresets.Classic.Id;

    /// <summary>The crosshair in use - the <see cref="Selected"/> one with any local edits.</summary>
    public CrosshairDesign Design { get; init; } = CrosshairPresets.Classic.Design;

    /// <summary>
    /// The user's own crosshairs, saved under their own names.
    /// </summary>
    public IReadOnlyList<SavedCrosshair> Saved { get; init; } = [];

    /// <summary>The hotkey that shows or hides it. Empty records none.</summary>
    public string Keys { get; init; } = "";

    /// <summary>Which screen it is drawn on.</summary>
    public string Screen { get; init; } = "";

    /// <summary>What it does while the aim button is held.</summary>
    public CrosshairAimAction WhenAiming { get; init; }

    /// <summary>The crosshair to use while aiming.</summary>
    public string AimCrosshair { get; init; } = "dot";

    /// <summary>Which aim button counts.</summary>
    public CrosshairAimButtons AimButtons { get; init; } = CrosshairAimButtons.Both;

    /// <summary>
    /// Whether it is drawn only over games.
    /// </summary>
    public bool OnlyOverGames { get; init; } = true;

    /// <summary>
    /// Whether the crosshair is kept off anything that records the screen - OBS, a share, a stream.
    /// </summary>
    public bool HideFromRecordings { get; init; }

    /// <summary>
    /// How far the crosshair is moved from the middle of the screen, in pixels.
    /// </summary>
    public int OffsetX { get; init; }

    /// <summary>See <see cref="OffsetX"/>.</summary>
    public int OffsetY { get; init; }

    /// <summary>How far <see cref="OffsetX"/> can move it, either way.</summary>
    public const int MaxOffset = 50;

    /// <summary>What the editor's preview is drawn over.</summary>
    public string PreviewBackdrop { get; init; } = "";

    /// <summary>Whether the editor has been opened before.</summary>
    public bool Seen { get; init; }

    /// <summary>
    /// The crosshairs the user picked - preset Ids and saved names together, the same references
    /// <see cref="Selected"/> uses.
    /// </summary>
    public IReadOnlyList<string> Favourites { get; init; } = [];

    /// <summary>
    /// The crosshairs the user has used recently, newest first.
    /// </summary>
    public IReadOnlyList<string> Recent { get; init; } = [];

    /// <summary>How far back <see cref="Recent"/> is kept.</summary>
    public const int MaxRecent = 12;

    /// <summary>The user's folders for the library.</summary>
    public IReadOnlyList<CrosshairFolder> Folders { get; init; } = [];

    /// <summary>How the library is arranged.</summary>
    public CrosshairSort LibrarySort { get; init; }

    /// <summary>
    /// The crosshair being edited - empty while nothing is.
    /// </summary>
    public string Editing { get; init; } = "";

    /// <summary>Which crosshair goes with which program.</summary>
    public IReadOnlyList<CrosshairGameProfile> GameProfiles { get; init; } = [];

    /// <summary>
    /// Whether the profiles change the crosshair by themselves.
    /// </summary>
    public bool AutoSwitch { get; init; } = true;

    /// <summary>How much bigger it is drawn - 1 normal, up to <see cref="MaxScale"/>.</summary>
    public int Scale { get; init; } = 1;

    /// <summary>How far <see cref="Scale"/> can go.</summary>
    public const int MaxScale = 3;

    /// <summary>Whether the arrow keys move the crosshair.</summary>
    public bool NudgeKeys { get; init; }

    /// <summary>The pad button that shows or hides it - e.g. ButtonSouth. Empty records none.</summary>
    public string Pad { get; init; } = "";

    /// <summary>
    /// Hotkeys that jump to a crosshair.
    /// </summary>
    public IReadOnlyList<CrosshairShortcut> Shortcuts { get; init; } = [];

    /// <summary>How many <see cref="Shortcuts"/> there can be.</summary>
    public const int MaxShortcuts = 10;

    /// <summary>The hotkey that cycles to the next crosshair. Empty records none.</summary>
    public string NextKeys { get; init; } = "";

    /// <summary>
    /// The pad button that cycles to the next crosshair. Empty records none.
    /// </summary>
    public string NextPad { get; init; } = "";

    /// <summary>These settings with shortcut <paramref name="index"/>'s pad button set to <paramref name="pad"/>.</summary>
    public CrosshairSettings WithShortcutPad(int index, string pad) =>
        this with { Shortcuts = [.. Shortcuts.Select((c, i) => i == index ? c with { Pad = pad } : c)] };

    /// <summary>These settings with <see cref="NextPad"/> set to <paramref name="pad"/>.</summary>
    public CrosshairSettings WithNextPad(string pad) => this with { NextPad = pad };

    /// <summary>
    /// Where the crosshair has been dragged.
    /// </summary>
    public IReadOnlyList<CrosshairPosition> Positions { get; init; } = [];

    /// <summary>How many <see cref="Positions"/> there can be.</summary>
    public const int MaxPositions = 12;

    /// <summary>
    /// The program the position is for, lowercased - or empty for none.
    /// </summary>
    public string OverrideFor { get; init; } = "";

    /// <summary>The longest name <see cref="ProgramNameOrNull"/> accepts.</summary>
    public const int MaxProgramName = 260;

    /// <summary>
    /// The name unchanged when it is a plain file name - not empty, no longer than
    /// <see cref="MaxProgramName"/>, without slashes or colons and without surrounding
    /// whitespace; otherwise <c>null</c>.
    /// </summary>
    public static string? ProgramNameOrNull(string name) =>
        name is { Length: > 0 and <= MaxProgramName } && name.IndexOfAny(['\\', '/', ':']) < 0
        && name.Trim() == name
            ? name
            : null;

    /// <summary>Whether it stays up when the main window is closed.</summary>
    public bool KeepRunning { get; init; } = true;

    /// <summary>The highest crosshair Id handed out, so a new one never reuses an old one's.</summary>
    public int LastId { get; init; }

    /// <summary>The schema version this was written under.</summary>
    public int Format { get; init; }

    /// <summary>The crosshair size that applies - <see cref="Scale"/>, or 1 when it is outside 1..<see cref="MaxScale"/>.</summary>
    [JsonIgnore]
    public int ScaleOrOne => Scale < 1 || Scale > MaxScale ? 1 : Scale;
}
