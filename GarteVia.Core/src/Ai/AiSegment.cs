using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Ai;

/// <summary>
/// One piece of the assistant's answer: plain text, or a tweak it names.
/// A segment carries a tweak rather than markup so every surface that shows the
/// answer can render the link the way it renders everything else.
/// </summary>
public sealed record AiSegment(string Text, TweakId? Tweak = null)
{
    /// <summary>
    /// Plain-text segments leave Tweak null; any tweak id, whatever its text, makes the segment a
    /// link.
    /// </summary>
    public bool IsLink => Tweak is not null;
}
