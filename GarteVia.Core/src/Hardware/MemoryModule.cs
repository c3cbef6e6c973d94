/*
 * Immutable memory module record; the speed and type fields are nullable, while capacity and text
 * fields are required.
 */
namespace GarteVia.Core.Hardware;

public sealed record MemoryModule(
    ulong CapacityBytes,
    int? RatedMts,
    int? ConfiguredMts,
    int? SmbiosType,
    string Manufacturer,
    string PartNumber,
    string Slot);
