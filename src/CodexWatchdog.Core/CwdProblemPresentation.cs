/*
 * Immutable, display-ready view of one problem adjudication, pairing its state with texts,
 * identifiers, evidence details and summary flags.
 */
namespace CodexWatchdog.Core;

public sealed record CwdProblemPresentation(
    ProblemAdjudicationState State,
    string StateText,
    string DetailText,
    string? ProblemId,
    string? RuleVersion,
    string? ReasonCode,
    IReadOnlyList<string> EvidenceIds,
    TimeSpan? EvidenceAge,
    string? EvidenceQualityText,
    string? EvidenceQualityDetail,
    bool IsBaselineLearning,
    bool IsConfirmedProblem,
    bool HasEvidenceLimitation);
