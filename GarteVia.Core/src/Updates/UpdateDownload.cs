/*
 * Describes one downloadable file: its URL, SHA-256 text and byte length.
 */
namespace GarteVia.Core.Updates;

public sealed record UpdateDownload(string Url, string Sha256, long Bytes);
