namespace GarteVia.Core.Engine;

/// <summary>Why a tweak was left out of a plan.</summary>
public enum SkipReason
{
    AlreadySet,
    NotSupported,
    RequiresPlan,
    Retired,
    ExtremeHidden,
    WaitingForUpdate,
    NeedsChoice,
    TargetNotAllowed,
    CannotRestoreFaithfully,
    UnknownTweak,
    MadeByNewerVersion,
    OtherAccount,
    NothingToUndo,
}
