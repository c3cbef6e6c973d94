/*
 * Describes a built-in app package by package name, display name and group, with optional product
 * ID and note.
 */
namespace GarteVia.Core.Debloat;

public enum BuiltInAppGroup { Sucks, MaybeSucks, Any, Cool }

public sealed record BuiltInApp(string PackageName, string DisplayName, BuiltInAppGroup Group, string? ProductId = null, string? Note = null);
