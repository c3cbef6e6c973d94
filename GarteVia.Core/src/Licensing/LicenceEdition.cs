namespace GarteVia.Core.Licensing;

/// <summary>The plan a licence key unlocks; stored as one byte in the key (see <see cref="LicenceEditions.IsKnown"/>).</summary>
public enum LicenceEdition : byte
{
    Plus = 1,
    Premium = 2,
}
