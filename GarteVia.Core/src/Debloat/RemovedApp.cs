/*
 * Records one removed app and builds its Store link from product ID and family name.
 */
namespace GarteVia.Core.Debloat;

public sealed record RemovedApp(
    string PackageName,
    string DisplayName,
    string PackageFamilyName,
    string ProductId,
    DateTimeOffset RemovedUtc)
{
    public Uri StoreLink => BuiltInApps.StoreLink(ProductId, PackageFamilyName);
}
