namespace GarteVia.Core.Profiles;

/// <summary>The buckets a Quick start card can sit in.</summary>
public enum QuickGroup { Storage, Games, Connectivity, Estate }
