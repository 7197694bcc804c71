/*
 * Defines the records for one adjudication exchange. The request carries a target's identity,
 * surface and evidence quality, a round id and package hash, finding, situation and evidence ids,
 * and a candidate action. The result echoes target, round and package and returns a list of
 * reviews. Protocol, box and message-type fields default from LobsterWirePolicy, so callers need
 * not set them.
 */
using System.Text.Json;

namespace CodexWatchdog.Core;

public sealed record LobsterAdjudicationRequest
{
    public string ProtocolVersion { get; init; } = LobsterWirePolicy.ProtocolVersion;
    public string BoxId { get; init; } = LobsterWirePolicy.BoxId;
    public string MessageType { get; init; } = LobsterWirePolicy.AdjudicationRequest;
    public string TargetId { get; init; } = "";
    public ChatGptDesktopActivitySurface TargetSurface { get; init; }
    public LobsterTargetIdentityBasis TargetIdentityBasis { get; init; }
    public string TargetCorrelationId { get; init; } = "";
    public string TargetSourceId { get; init; } = "";
    public DateTimeOffset TargetObservedAt { get; init; }
    public FindingEvidenceQuality TargetQuality { get; init; }
    public string TargetPrivacyBoundary { get; init; } = "";
    public string TargetCorrelationFingerprintSha256 { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public string RoundId { get; init; } = "";
    public string PackageSha256 { get; init; } = "";
    /// <summary>
    /// Rule and guidance versions both default to RuleVersion.Current unless a caller overrides
    /// either.
    /// </summary>
    public string RuleVersion { get; init; } = CodexWatchdog.Core.RuleVersion.Current;
    public string GuidanceVersion { get; init; } = CodexWatchdog.Core.RuleVersion.Current;
    public IReadOnlyList<string> FindingIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SituationIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> EvidenceIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The default candidate has empty strings, false flags and no list entries, so an unset
    /// request still holds a non-null candidate.
    /// </summary>
    public LobsterCandidateAction Candidate { get; init; } = new("", "", "", "", false, false, false, Array.Empty<string>(), "");
}

/// <summary>
/// A review holds a decision for one situation id, with a corrected id, a reason code and evidence
/// references.
/// </summary>
public sealed record LobsterAdjudicationReview(string SituationId, string Decision,
    string CorrectedSituationId, string ReasonCode, IReadOnlyList<string> EvidenceRefs);

public sealed record LobsterAdjudicationResult
{
    public string ProtocolVersion { get; init; } = LobsterWirePolicy.ProtocolVersion;
    public string BoxId { get; init; } = LobsterWirePolicy.BoxId;
    public string MessageType { get; init; } = LobsterWirePolicy.AdjudicationResult;
    public string TargetId { get; init; } = "";
    public string RoundId { get; init; } = "";
    public string PackageSha256 { get; init; } = "";
    public string AdjudicationId { get; init; } = "";
    /// <summary>
    /// Reviews defaults to an empty array, so a result with no reviews is not null.
    /// </summary>
    public IReadOnlyList<LobsterAdjudicationReview> Reviews { get; init; } = Array.Empty<LobsterAdjudicationReview>();
}
