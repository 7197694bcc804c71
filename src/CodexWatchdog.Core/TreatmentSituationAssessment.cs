/*
 * Immutable data records: an evidence fact, a situation rule listing required evidence and
 * candidate methods, and an assessment of that rule against findings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

/// <summary>
/// PrivacyBoundary defaults to "metadata_only" when a caller omits it; ObservedAt may be null.
/// </summary>
public sealed record FindingEvidenceFact(
    string EvidenceId,
    string SourceId,
    string Field,
    string Value,
    string Unit,
    DateTimeOffset? ObservedAt,
    FindingEvidenceQuality Quality,
    string PrivacyBoundary = "metadata_only");

public sealed record TreatmentSituationDefinition(
    string SituationId,
    string RuleVersion,
    string Title,
    IReadOnlyList<string> AppliesToFindingIds,
    IReadOnlyList<string> RequiredEvidenceIds,
    IReadOnlyList<string> CandidateMethodIds);

/// <summary>
/// Callers set IsEvidenceReady and MissingEvidenceIds separately; this record does not check that
/// they agree.
/// </summary>
public sealed record TreatmentSituationAssessment(
    string SituationId,
    string RuleVersion,
    string Title,
    string AssessmentState,
    IReadOnlyList<string> FindingIds,
    IReadOnlyList<string> EvidenceIds,
    IReadOnlyList<string> MissingEvidenceIds,
    IReadOnlyList<string> CandidateMethodIds,
    bool IsEvidenceReady);
