namespace GarteVia.Core.Ai;

/// <summary>One earlier exchange in the chat, so a follow-up can refer back to the last answer.</summary>
/// <param name="FromUser">True for a question typed in the app, false for a previous answer.</param>
public sealed record AiTurn(bool FromUser, string Text);

/// <summary>What the app sends to ask the assistant something.</summary>
/// <param name="Question">What was typed.</param>
/// <param name="PcSummary">The PC, as <see cref="AiPcSummary.Build"/> wrote it.</param>
/// <param name="History">The chat so far, oldest first, without this question.</param>
/// <param name="AppVersion">The app's version.</param>
/// <param name="LicenceKey">The Pro licence, if there is one.</param>
/// <param name="DevToken">A developer token; empty for everyone else.</param>
/// <param name="InstallId">This install's id, if there is one.</param>
public sealed record AiRequest(
    string Question,
    string PcSummary,
    IReadOnlyList<AiTurn> History,
    string AppVersion,
    string LicenceKey,
    string DevToken,
    string? InstallId = null);
