using GarteVia.Presentation.Cards;

namespace GarteVia.Presentation.Pages;

/// <summary>One row of the router guide: a model and what to log into it.</summary>
public sealed record RouterGuideRow(string Router, string HowTo);
