/*
 * Immutable record of the board maker, product and BIOS details; BiosDate is nullable, so it may
 * be absent.
 */
namespace GarteVia.Core.Hardware;

public sealed record BoardInfo(
    string Manufacturer,
    string Product,
    string BiosVendor,
    string BiosVersion,
    DateOnly? BiosDate);
