namespace GarteVia.Presentation.Pages;

/// <summary>One row in the share preview: a tweak's name, whether it is included, and whether it is already on.</summary>
public sealed record SharedTweakRow(string Name, bool Included, bool AlreadyOn);
