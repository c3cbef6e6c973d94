namespace GarteVia.Core.Licensing;

/// <summary>The plan a licence key unlocks; stored as one byte in the key.</summary>
public enum LicenceEdition : byte
{
    Plus,
    Premium,
}
