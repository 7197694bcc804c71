/*
 * Holds the state enums for the two-stage treatment, single-round treatment and lightweight
 * handoff flows.
 */
namespace CodexWatchdog.App.ViewModels
{
    public enum LobsterTwoStageTreatmentState
    {
        AwaitingAdjudication,
        AwaitingStepResult,
        NeedsOwnerConfirmation,
        Unknown,
        StillPresent,
        Resolved,
        Failed
    }

    /// <summary>
    /// Has the same members as LobsterTwoStageTreatmentState, except that one AwaitingResult
    /// replaces its two awaiting states. The numbers therefore differ: Resolved is 5 in the
    /// two-stage enum and 4 here.
    /// </summary>
    public enum SingleRoundTreatmentState
    {
        AwaitingResult,
        NeedsOwnerConfirmation,
        Unknown,
        StillPresent,
        Resolved,
        Failed
    }

    public enum LobsterLightweightHandoffState
    {
        AwaitingPreparation,
        Prepared,
        NeedsUserAuthorization,
        AwaitingAcknowledgement,
        Verified,
        Unknown,
        Failed
    }
}
