/*
 * Defines two immutable audit records: one for a single treatment round (target, package hash,
 * dispatch result, actions taken, reviews and remaining findings) and one for a treatment loop's
 * rollback. String properties default to empty and lists to empty collections, so an entry built
 * without setting them holds empty values rather than null.
 */
using System.Text.Json;

namespace CodexWatchdog.Core;

/// <summary>
/// Record equality compares the list properties by reference, so two entries whose lists have equal
/// contents are unequal unless they share the same list instances.
/// </summary>
public sealed record TreatmentRoundAuditEntry
{
    public DateTimeOffset CreatedAt { get; init; }
    public string LoopId { get; init; } = "";
    public string TargetId { get; init; } = "";
    public string RoundId { get; init; } = "";
    public int Attempt { get; init; }
    public string EscalationLevel { get; init; } = "";
    public string PreviousRoundId { get; init; } = "";
    public string PreviousOutcome { get; init; } = "";
    public IReadOnlyList<string> PriorActionIds { get; init; } = [];
    public string PackagePath { get; init; } = "";
    public string PackageFileName { get; init; } = "";
    public string PackageSha256 { get; init; } = "";
    public string OperationId { get; init; } = "";
    public string ArtifactRollbackStatus { get; init; } = "";
    public IReadOnlyList<string> FindingIds { get; init; } = [];
    public IReadOnlyList<string> MethodIds { get; init; } = [];
    public IReadOnlyList<string> SituationIds { get; init; } = [];
    public IReadOnlyList<string> EvidenceIds { get; init; } = [];
    public IReadOnlyList<string> DeferredMethodIds { get; init; } = [];
    public string State { get; init; } = "";
    public string Reason { get; init; } = "";
    public bool DispatchActionExecuted { get; init; }
    public string DispatchDecision { get; init; } = "";
    /// <summary>
    /// These codes are plain ints and stay 0 when unset, so a 0 cannot be told apart from a missing
    /// code.
    /// </summary>
    public int DispatchStatusCode { get; init; }
    public int ReceiveStatusCode { get; init; }
    public string BoxStatus { get; init; } = "";
    public IReadOnlyList<CwdTreatmentBoxAction> ActionsTaken { get; init; } = [];
    public IReadOnlyList<CwdDiagnosisReview> DiagnosisReviews { get; init; } = [];
    public IReadOnlyList<CwdReusableLesson> ReusableLessons { get; init; } = [];
    public IReadOnlyList<string> RemainingFindingIds { get; init; } = [];
    public string VerificationReason { get; init; } = "";
    public string RollbackNotes { get; init; } = "";
}

public sealed record TreatmentLoopRollbackAuditEntry
{
    public DateTimeOffset CreatedAt { get; init; }
    public string LoopId { get; init; } = "";
    public string State { get; init; } = "";
    public IReadOnlyList<string> OperationIds { get; init; } = [];
    public IReadOnlyList<string> ExternalActionIds { get; init; } = [];
    /// <summary>
    /// Unlike the round entry's single string, rollback notes here are a list.
    /// </summary>
    public IReadOnlyList<string> RollbackNotes { get; init; } = [];
    public string Reason { get; init; } = "";
}
