/*
 * Holds two immutable, init-only records with no behaviour of their own. The first is read-only
 * evidence of an operator's one-click approval. The second is a successor-creation authorization.
 * Both tie approval to specific ids, a SHA-256 digest, an expiry time and a privacy
 * classification.
 */
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public sealed record LobsterHandoffOneClickAuthorizationEvidence
{
    /// <summary>
    /// Read-only proof that the current operator clicked a current one-click
    /// affordance for this exact successor. Content may not select or infer
    /// which action was clicked; the Core authorization below does that.
    /// </summary>
    public static LobsterHandoffOneClickAuthorizationEvidence Denied { get; } = new();

    /// <summary>
    /// Defaults to false, so the shared Denied instance reads as not authorized, as does any
    /// instance whose initializer omits this flag.
    /// </summary>
    public bool ExplicitlyAuthorized { get; init; }

    public string EvidenceId { get; init; } = "";

    public string OriginalTaskId { get; init; } = "";

    public string HandoffId { get; init; } = "";

    public string ArtifactId { get; init; } = "";

    public string ArtifactSha256 { get; init; } = "";

    public string SourceId { get; init; } = "";

    public DateTimeOffset ObservedAt { get; init; }

    /// <summary>
    /// Unless set, this is default(DateTimeOffset), which is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }

    public string PrivacyClassification { get; init; } = "";
}

public sealed record LobsterHandoffSuccessorCreateAuthorization
{
    /// <summary>
    /// Authority only to create a new successor Activity from the exact
    /// prepared package. It deliberately has no archive or original mutation
    /// authority.
    /// </summary>
    public string ProtocolVersion { get; init; } = "cwd.handoff.v1";

    /// <summary>
    /// This and the neighbouring protocol and message-type values are preset constants, but an
    /// object initializer can still replace them.
    /// </summary>
    public string BoxId { get; init; } = "cwd-treatment";

    public string MessageType { get; init; } = "successor_create_authorization";

    public string OriginalTaskId { get; init; } = "";

    public string RepairTaskId { get; init; } = "";

    public string OriginalTargetCorrelationId { get; init; } = "";

    public string RepairTargetCorrelationId { get; init; } = "";

    public string RoundId { get; init; } = "";

    public string PackageSha256 { get; init; } = "";

    public string AdjudicationId { get; init; } = "";

    public string StepAuthorizationId { get; init; } = "";

    public string StepAuthorizationSha256 { get; init; } = "";

    public string HandoffId { get; init; } = "";

    public string PreparationId { get; init; } = "";

    public string ArtifactId { get; init; } = "";

    public string ArtifactSha256 { get; init; } = "";

    public int ArtifactByteCount { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null. Record equality compares this list by
    /// reference, so two authorizations holding equal but separate lists are not equal.
    /// </summary>
    public IReadOnlyList<string> SectionIds { get; init; } = Array.Empty<string>();

    public string CreationAuthorizationId { get; init; } = "";

    public string CreationAuthorizationSha256 { get; init; } = "";

    public string UserAuthorizationEvidenceId { get; init; } = "";

    public string ActionId { get; init; } = "";

    public string SafetyLevel { get; init; } = "";

    /// <summary>
    /// Stays 0 unless an initializer sets it.
    /// </summary>
    public int MaximumSuccessors { get; init; }

    public bool OriginalMustRemainActive { get; init; }

    /// <summary>
    /// Defaults to false, so archive authority exists only when explicitly initialized.
    /// </summary>
    public bool HasArchiveAuthority { get; init; }

    /// <summary>
    /// Built from empty and default arguments, so this property is never null unless an initializer
    /// sets it so.
    /// </summary>
    public LobsterHandoffCapabilityObservation CapabilityObservation { get; init; }
        = new(
            "",
            "",
            "",
            Array.Empty<string>(),
            default,
            false);

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }

    public string PrivacyClassification { get; init; } = "";
}
