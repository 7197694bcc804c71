/*
 * Immutable records carry one treatment box round's report: actions taken, issues left open and
 * diagnosis reviews, all nested in a single result record.
 */
namespace CodexWatchdog.Core;

public sealed record CwdDiagnosisReview(
    string SituationId,
    string Decision,
    string CorrectedSituationId,
    string ReasonCode,
    IReadOnlyList<string> EvidenceRefs);

public sealed record CwdTreatmentBoxAction(string ActionId, string Outcome)
{
    /// <summary>
    /// Callers may leave out these init-only members; unset text stays empty and unset lists are
    /// empty arrays, never null.
    /// </summary>
    public int Sequence { get; init; }
    public string SituationId { get; init; } = "";
    public IReadOnlyList<string> EvidenceRefs { get; init; } = Array.Empty<string>();
}

public sealed record CwdTreatmentBoxIssue(string FindingId, string State);

public sealed record CwdTreatmentBoxResult(
    string ProtocolVersion,
    string BoxId,
    string MessageType,
    string TargetId,
    string RoundId,
    string Status,
    IReadOnlyList<CwdTreatmentBoxAction> ActionsTaken,
    IReadOnlyList<CwdTreatmentBoxIssue> RemainingIssues,
    bool NeedsOwnerConfirmation,
    string RollbackNotes,
    string VerificationHint)
{
    /// <summary>
    /// Both lists default to empty arrays, so readers need no null checks when a result sets
    /// neither.
    /// </summary>
    public IReadOnlyList<CwdDiagnosisReview> DiagnosisReviews { get; init; } = Array.Empty<CwdDiagnosisReview>();
    public IReadOnlyList<CwdReusableLesson> ReusableLessons { get; init; } = Array.Empty<CwdReusableLesson>();
}
