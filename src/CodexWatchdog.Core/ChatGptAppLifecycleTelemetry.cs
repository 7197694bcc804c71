/*
 * Immutable records carrying handoff observations: evidence for one task target, a pair of such
 * evidence, and entrypoint and capability observations, each stamped with a source and an
 * observation time.
 */
namespace CodexWatchdog.Core;

public sealed record LobsterHandoffExactTaskEvidence(
    bool IsAvailable,
    string? TaskId,
    ChatGptDesktopActivitySurface Surface,
    LobsterTargetIdentityBasis IdentityBasis,
    string? CorrelationId,
    string? SourceId,
    DateTimeOffset ObservedAt,
    FindingEvidenceQuality Quality,
    string PrivacyClassification);

/// <summary>
/// Holds task evidence for the original target and for the repair channel; the record itself does
/// not check that the two agree.
/// </summary>
public sealed record LobsterHandoffTrustedTargetEvidence(
    LobsterHandoffExactTaskEvidence Original,
    LobsterHandoffExactTaskEvidence RepairChannel);

public sealed record LobsterHandoffCapabilityObservation(
    string? SourceId,
    string? EntrypointPolicyId,
    string? EntrypointId,
    IReadOnlyList<string> CapabilityIds,
    DateTimeOffset ObservedAt,
    bool IsComplete);

public sealed record LobsterHandoffEntrypointObservation(
    bool IsAvailable,
    string? SourceId,
    string? EntrypointPolicyId,
    string? EntrypointId,
    DateTimeOffset ObservedAt,
    FindingEvidenceQuality Quality,
    string PrivacyClassification);
