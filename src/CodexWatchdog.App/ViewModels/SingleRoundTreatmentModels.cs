/*
 * Defines what one treatment round takes in and hands back: a request naming the package, date,
 * round, findings and methods, a verification of the findings still open, and a result with state,
 * reason and optional send and receive outcomes. Orchestrators turn a request into a result, and
 * resuming fails unless an implementation overrides it.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record SingleRoundTreatmentRequest(
    string BaseUrl,
    string PackagePath,
    DateOnly Date,
    string RoundId,
    IReadOnlyList<string> FindingIds,
    IReadOnlyList<string> RecommendedMethodIds,
    CwdTreatmentBoxContext? Context = null,
    bool OwnerApprovedDispatch = false,
    string ExpectedPackageSha256 = "");

public sealed record SingleRoundTreatmentVerification(
    bool EvidenceAvailable,
    IReadOnlyList<string> RemainingFindingIds,
    string Reason);

public sealed record SingleRoundTreatmentResult(
    SingleRoundTreatmentState State,
    string Reason,
    UiBomRepairSendResult? SendResult = null,
    UiBomRepairReceiveResult? ReceiveResult = null,
    SingleRoundTreatmentVerification? Verification = null)
{
    public bool AdjudicationValid { get; init; }

    /// <summary>
    /// True only when adjudication is valid and some diagnosis review's decision is not exactly
    /// "confirmed", compared case-sensitively; a missing receive result, result or review list
    /// gives false.
    /// </summary>
    public bool HasDiagnosticDisagreement =>
        AdjudicationValid
            && ReceiveResult?.Result?.DiagnosisReviews?.Any(review => !string.Equals(review.Decision, "confirmed", StringComparison.Ordinal)) == true;
}

public interface ISingleRoundTreatmentOrchestrator
{
    Task<SingleRoundTreatmentResult> RunAsync(
        SingleRoundTreatmentRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default returns a completed Failed result, leaving the request and token unused.
    /// </summary>
    Task<SingleRoundTreatmentResult> ResumeAsync(
        SingleRoundTreatmentRequest request,
        CancellationToken cancellationToken) =>
        Task.FromResult(new SingleRoundTreatmentResult(
            SingleRoundTreatmentState.Failed,
            "single_round_resume_not_supported",
            SendResult: null,
            ReceiveResult: null,
            Verification: null));
}
