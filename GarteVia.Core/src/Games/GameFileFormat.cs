namespace GarteVia.Core.Games;

/// <summary>The format of a game's settings file.</summary>
public enum GameFileFormat
{
    Ini,
    KeyValues,
}
