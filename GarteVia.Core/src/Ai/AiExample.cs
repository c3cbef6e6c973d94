namespace GarteVia.Core.Ai;

/// <summary>
/// One worked exchange: the shape an assistant answer should have. A model continues the
/// pattern in front of it far more reliably than it obeys a paragraph of instructions.
/// </summary>
public sealed record AiExample(string Question, string Answer);
