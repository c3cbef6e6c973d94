using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Ai;

/// <summary>
/// What one Ask Combo AI call gives back: the answer, or a reason it failed. This type is
/// the seam between the brain and the window — the chat window shows the text or the
/// friendly wording, it never has to know what an HTTP 429 is.
/// </summary>
public sealed record AiReply(
    AiOutcome Outcome, string Text,
    int? RemainingToday = null, int? DailyLimit = null)
{
    /// <summary>True when there's an answer to show.</summary>
    public bool IsAnswer => Outcome == AiOutcome.Answered;

    /// <summary>
    /// The reply for a call that never reached the answering step, with its friendly
    /// wording and no remaining-question numbers.
    /// </summary>
    public static AiReply Failure(AiOutcome outcome) =>
        new(outcome, FriendlyText(outcome));

    /// <summary>
    /// The customer-facing sentence for an outcome — calm, actionable, no blame.
    /// Nobody reads an HTTP status off the screen.
    /// </summary>
    public static string FriendlyText(AiOutcome outcome) => outcome switch
    {
        AiOutcome.NotSetUp => "Ask Combo AI isn't set up in this build yet: there's no AI server address. Nothing was sent.",
        AiOutcome.Offline => "Combo AI can't be reached right now. Check your internet connection and try again.",
        AiOutcome.Busy => "Combo AI is busy right now. Try again in a minute.",
        AiOutcome.DailyLimit => "Daily AI limit reached — try again tomorrow.",
        AiOutcome.FreePoolEmpty => "Free AI questions are used up for today — upgrade for more.",
        AiOutcome.FreeDailyLimit => "You've used today's free question — upgrade for more, or ask again tomorrow.",
        AiOutcome.YourDailyLimit => "You've asked all your questions for today — try again tomorrow.",
        AiOutcome.KeyNotAccepted => "The AI server didn't accept your licence key. Check Settings › Licence, or contact support.",
        AiOutcome.TooLong => $"That question is too long: {AiLimits.MaxQuestionChars} characters at most.",
        AiOutcome.ServerError => "Something went wrong on the AI server. Try again later.",
        _ => string.Empty,
    };
}

/// <summary>
/// The AI's limits, written down in one place.
/// </summary>
public static class AiLimits
{
    /// <summary>Longest question the app will send, in characters.</summary>
    public const int MaxQuestionChars = 800;

    /// <summary>Longest answer the model may produce, in tokens.</summary>
    public const int MaxAnswerTokens = 400;

    /// <summary>Free questions a day for one copy of the app.</summary>
    public const int FreeQuestionsPerDay = 1;

    /// <summary>Questions a day on the Plus plan.</summary>
    public const int PlusQuestionsPerDay = 3;

    /// <summary>Questions a day on the Premium plan.</summary>
    public const int PremiumQuestionsPerDay = 6;

    /// <summary>The tester's own quota — 30 a day.</summary>
    public const int DevQuestionsPerDay = 30;

    /// <summary>
    /// Free questions one network may share in a day — a per-network ceiling on top of the
    /// per-copy one.
    /// </summary>
    public const int FreeQuestionsPerNetworkPerDay = 3;

    /// <summary>Free questions a day across all free users together.</summary>
    public const int FreePoolPerDay = 52;

    /// <summary>Paid questions a day across the shared pool.</summary>
    public const int PaidPoolPerDay = 58;

    /// <summary>The daily budget of model neurons the pools are held to.</summary>
    public const int DailyNeuronBudget = 8500;

    /// <summary>Neurons one free question is budgeted at.</summary>
    public const int NeuronsPerFreeQuestion = 40;

    /// <summary>Neurons one paid question is budgeted at.</summary>
    public const int NeuronsPerPaidQuestion = 110;

    /// <summary>
    /// How many earlier Q&amp;A pairs the app resends so a follow-up question has context.
    /// </summary>
    public const int HistoryTurns = 4;

    /// <summary>
    /// Each past answer is trimmed to this many characters before it's resent.
    /// </summary>
    public const int HistoryTurnChars = 600;

    /// <summary>The daily question allowance for a plan.</summary>
    public static int QuestionsPerDay(TweakTier plan) => plan switch
    {
        TweakTier.Free => FreeQuestionsPerDay,
        TweakTier.Plus => PlusQuestionsPerDay,
        _ => PremiumQuestionsPerDay,
    };

    /// <summary>The allowance as a sentence — &quot;1 question a day&quot; / &quot;5 questions a day&quot;.</summary>
    public static string PerDayText(int questions) =>
        questions == 1 ? "1 question a day" : $"{questions} questions a day";
}
