using GarteVia.Core.Ai;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Pages;

/// <summary>One message in the guide's conversation.</summary>
/// <remarks>
/// The text is the concatenation of its segments.
/// </remarks>
public sealed class AiChatMessage(bool fromUser,
    IReadOnlyList<AiSegment> segments, bool isProblem = false)
{
    /// <summary>True for a message the person sent, false for one from the guide.</summary>
    public bool FromUser { get; } = fromUser;

    /// <summary>True when the message reports a problem.</summary>
    public bool IsProblem { get; } = isProblem;

    /// <summary>
    /// Segments keep the message's pieces; Text joins them without any separator.
    /// </summary>
    public IReadOnlyList<AiSegment> Segments { get; } = segments;

    /// <summary>The message as plain text.</summary>
    public string Text => string.Concat(Segments.Select(s => s.Text));
}

/// <summary>
/// A sample question paired with its answer, given as segments like a chat message.
/// </summary>
public sealed record AiExampleView(string Question, IReadOnlyList<AiSegment> Answer);
