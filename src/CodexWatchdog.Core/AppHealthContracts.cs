/*
 * Immutable records carry a problem's evidence rules, the evidence items supplied, a request to
 * judge them at one moment, and the resulting state with its reason code.
 */
namespace CodexWatchdog.Core;

public sealed record ProblemEvidenceContract(
    string ProblemId,
    string RuleVersion,
    IReadOnlyList<string> RequiredEvidenceIds,
    TimeSpan MaximumEvidenceAge,
    TimeSpan PersistenceWindow,
    bool BaselineRequired);

/// <summary>
/// ObservedAt may be null, and PrivacyBoundary is "metadata_only" unless a caller passes another
/// value.
/// </summary>
public sealed record ProblemEvidenceReference(
    string EvidenceId,
    string SourceId,
    ProblemEvidenceTier Tier,
    ProblemEvidenceRole Role,
    DateTimeOffset? ObservedAt,
    string PrivacyBoundary = "metadata_only");

/// <summary>
/// FirstConditionObservedAt may be null when no first observation time is known.
/// </summary>
public sealed record ProblemAdjudicationRequest(
    ProblemEvidenceContract Contract,
    IReadOnlyList<ProblemEvidenceReference> Evidence,
    DateTimeOffset EvaluatedAt,
    DateTimeOffset? FirstConditionObservedAt,
    bool BaselineReady);

public sealed record ProblemAdjudicationResult(
    string ProblemId,
    string RuleVersion,
    ProblemAdjudicationState State,
    string ReasonCode,
    IReadOnlyList<string> EvidenceIds,
    DateTimeOffset EvaluatedAt);
