namespace GarteVia.Core.Ai;

/// <summary>How a question to the AI ended.</summary>
public enum AiOutcome
{
    Answered,
    NotSetUp,
    Offline,
    Busy,
    DailyLimit,
    FreePoolEmpty,
    FreeDailyLimit,
    YourDailyLimit,
    KeyNotAccepted,
    TooLong,
    ServerError,
}
