namespace GarteVia.Core.Abstractions;

/// <summary>The type of a registry value cell.</summary>
public enum RegistryKind
{
    DWord,
    QWord,
    String,
    ExpandString,
    MultiString,
    Binary,
    Other,
}
