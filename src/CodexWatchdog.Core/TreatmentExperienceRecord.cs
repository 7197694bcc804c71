/*
 * Holds one diagnosis round's record as identifier lists, review and action records, lessons and a
 * verification outcome, with defaults so that only the creation time must be supplied.
 */
using System;
using System.Collections.Generic;

namespace CodexWatchdog.Core;

/// <summary>
/// Structured, privacy-safe CWD diagnosis experience. Raw runtime evidence is never embedded.
/// </summary>
public sealed record TreatmentExperienceRecord
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Marked required, so an object initializer that omits it does not compile.
    /// </summary>
    public required DateTimeOffset CreatedAt { get; init; }
    public string ProtocolVersion { get; init; } = "cwd.box.v2";
    public string RuleVersion { get; init; } = "2026.07.17.1";
    public string TargetId { get; init; } = "";
    public string LoopId { get; init; } = "";
    public string RoundId { get; init; } = "";
    /// <summary>
    /// Defaults to 0 when the creator does not set it.
    /// </summary>
    public int Attempt { get; init; }
    /// <summary>
    /// List properties default to empty arrays rather than null, so readers can enumerate a record
    /// that never set them.
    /// </summary>
    public IReadOnlyList<string> SituationIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FindingIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> EvidenceIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RecommendedMethodIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<CwdDiagnosisReview> DiagnosisReviews { get; init; } = Array.Empty<CwdDiagnosisReview>();
    public IReadOnlyList<CwdTreatmentBoxAction> ActionsTaken { get; init; } = Array.Empty<CwdTreatmentBoxAction>();
    public IReadOnlyList<string> RemainingFindingIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<CwdReusableLesson> ReusableLessons { get; init; } = Array.Empty<CwdReusableLesson>();
    /// <summary>
    /// The default state "Unknown" and reason code "unknown" differ in case, so compare these
    /// strings with that in mind.
    /// </summary>
    public string VerificationState { get; init; } = "Unknown";
    public string VerificationReasonCode { get; init; } = "unknown";
    /// <summary>
    /// Defaults to false until a creator sets it.
    /// </summary>
    public bool UploadEligible { get; init; }
}
