/*
 * Immutable volume record holding the letter, label, total and free size in bytes, and a system
 * flag.
 */
namespace GarteVia.Core.Hardware;

public sealed record DriveVolume(string Letter, string Label, ulong SizeBytes, ulong FreeBytes, bool IsSystem);
