/*
 * Holds one successor acknowledgement as an immutable record: three header fields default to fixed
 * protocol, box and message-type values. The other fields tie the original, repair and successor
 * tasks to one artifact, its hashes and the authorizations behind it. Properties are init-only, so
 * values are set once, or copied with a with expression.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// Generated equality compares SectionIds with the list's own Equals, so two distinct arrays
/// holding the same ids are unequal.
/// </summary>
public sealed record LobsterHandoffSuccessorAcknowledgement
{
    public string ProtocolVersion { get; init; } = "cwd.handoff.v1";
    public string BoxId { get; init; } = "cwd-treatment";
    public string MessageType { get; init; } = "successor_acknowledgement";
    /// <summary>
    /// Identifiers and hashes left unset stay empty strings rather than null.
    /// </summary>
    public string OriginalTaskId { get; init; } = string.Empty;
    public string RepairTaskId { get; init; } = string.Empty;
    public string SuccessorTaskId { get; init; } = string.Empty;
    public string OriginalTargetCorrelationId { get; init; } = string.Empty;
    public string RepairTargetCorrelationId { get; init; } = string.Empty;
    public string SuccessorTargetCorrelationId { get; init; } = string.Empty;
    public string RoundId { get; init; } = string.Empty;
    public string PackageSha256 { get; init; } = string.Empty;
    public string AdjudicationId { get; init; } = string.Empty;
    public string StepAuthorizationId { get; init; } = string.Empty;
    public string StepAuthorizationSha256 { get; init; } = string.Empty;
    public string HandoffId { get; init; } = string.Empty;
    public string PreparationId { get; init; } = string.Empty;
    public string ArtifactId { get; init; } = string.Empty;
    public string ArtifactSha256 { get; init; } = string.Empty;
    public int ArtifactByteCount { get; init; }
    public IReadOnlyList<string> SectionIds { get; init; } = Array.Empty<string>();
    public string CreationAuthorizationId { get; init; } = string.Empty;
    public string CreationAuthorizationSha256 { get; init; } = string.Empty;
    public string UserAuthorizationEvidenceId { get; init; } = string.Empty;
    public string AcknowledgementId { get; init; } = string.Empty;
    /// <summary>
    /// These four flags are false unless set.
    /// </summary>
    public bool AcknowledgedExactArtifact { get; init; }
    public bool OriginalStillActive { get; init; }
    public bool ArchiveAttempted { get; init; }
    public bool ArchiveProposed { get; init; }
    /// <summary>
    /// The default observation holds empty strings, an empty list, a default value and false, so
    /// this property is never null unless assigned null.
    /// </summary>
    public LobsterHandoffCapabilityObservation CapabilityObservation { get; init; } = new LobsterHandoffCapabilityObservation(
        string.Empty,
        string.Empty,
        string.Empty,
        Array.Empty<string>(),
        default,
        false);
    /// <summary>
    /// Left unset, this is default(DateTimeOffset): midnight, year 1, zero offset.
    /// </summary>
    public DateTimeOffset AcknowledgedAt { get; init; }
    public string PrivacyClassification { get; init; } = string.Empty;
}
