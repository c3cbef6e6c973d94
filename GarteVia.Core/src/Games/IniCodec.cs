namespace GarteVia.Core.Games;

/// <summary>How a setting's value is written in a game's settings file.</summary>
public enum IniCodec
{
    Text,
    Int,
    UeFloat,
    UeBool,
}
