namespace GarteVia.Core.Ai;

using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

/// <summary>
/// The worked exchanges the prompt is shown, and the catalogue facts woven through them.
/// </summary>
public static class AiExamples
{
    /// <summary>The list of tools an answer points the reader to, one per line.</summary>
    public static string Investigate(params AiTool[] tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // The heading is prepended, so even with no tools the result is just the heading line.
        return string.Join("\n",
            tools.Select(t => "- " + t.Line).Prepend("To investigate further:"));
    }

    /// <summary>
    /// One catalogue entry per line, already shaped for the prompt.
    /// </summary>
    public static string SuggestedTweaks(params string[] ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var lines = ids.Select(id =>
        {
            // Single throws when an id is missing from the catalogue, or appears twice, so a
            // mistyped id fails as soon as Examples is built.
            var tweak = TweakCatalog.All.Single(t => t.Id.Value == id);
            // Each line carries the [[id]] marker the interface turns into a link, so the examples
            // teach the model that format.
            return $"- [[{id}]] ({RiskText(tweak)}; impact: {TweakText.ImpactLabel(tweak)}): {tweak.CardDescription ?? tweak.ShortDescription}";
        });
        return "Suggested tweaks:\n" + string.Join("\n", lines);
    }

    /// <summary>
    /// A tweak whose risk differs on laptops names both: the general risk first, then the
    /// laptop risk followed by “on laptops”.
    /// </summary>
    private static string RiskText(ITweak tweak) =>
        tweak is DeclarativeTweak { LaptopRisk: { } laptop } && laptop != tweak.Risk
            ? $"{TweakText.Display(tweak.Risk)}, {TweakText.Display(laptop)} on laptops"
            : TweakText.Display(tweak.Risk);

    /// <summary>Questions offered to a reader who has not asked anything yet.</summary>
    public static IReadOnlyList<string> SuggestedQuestions { get; } =
    [
        "Why does my ping spike in games?",
        "Which tweaks are worth it on my PC?",
        "My games stutter. Where should I start?",
        "Should I use Timer Resolution in Fortnite?",
        "Should I turn off Windows Defender for more FPS?",
    ];

    /// <summary>
    /// These answers are assembled from live catalogue data, so renaming or removing a tweak id
    /// used here breaks type initialization.
    /// </summary>
    public static IReadOnlyList<AiExample> Examples { get; } =
    [
        new("Why does my ping spike in Fortnite?",
            "Ping spikes usually come from the connection, not Windows: another device downloading or "
            + "streaming, Wi-Fi, or your router's queue filling up (bufferbloat). In Fortnite, pick the "
            + "nearest server region.\n\n"
            + Investigate(AiTools.BufferbloatTest, AiTools.PingTest) + "\n\n"
            + SuggestedTweaks("net.background-downloads-limit", "net.adapter-power-saving-off")),

        new("Will Game Mode give me more FPS?",
            "Yes, for a small gain: [[fps.game-mode-on]] (impact: Small; risk: Safe).\n\n"
            + "Your graphics card, its driver and the game's own settings matter most for FPS: lowering "
            + "the game's graphics settings gains more than any Windows setting.\n\n"
            + Investigate(AiTools.SmartSystemDetection) + "\n\n"
            + SuggestedTweaks("fps.game-mode-on", "fps.ultimate-performance")),

        new("Should I turn off Windows Defender for more FPS?",
            "No. Turning off Defender leaves your PC open to malware and gains almost nothing in games, "
            + "and Combo's Tweaks never turns off security. If a game stutters, look at what's slowing it "
            + "down instead.\n\n"
            + Investigate(AiTools.SmartSystemDetection, AiTools.FpsLimiter) + "\n\n"
            + SuggestedTweaks("fps.ultimate-performance")),
    ];
}
