/*
 * Immutable record of one verification claim, carrying the identifiers and hashes that link a
 * handoff's tasks, artifact, preparation, creation authorization and acknowledgement.
 */
namespace CodexWatchdog.Core;

public sealed record LobsterHandoffVerificationClaim
{
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Every string field defaults to an empty string, so an unset identifier reads as empty rather
    /// than null.
    /// </summary>
    public string OriginalTaskId { get; init; } = "";
    public string RepairTaskId { get; init; } = "";
    public string SuccessorTaskId { get; init; } = "";
    public string HandoffId { get; init; } = "";
    public string ArtifactId { get; init; } = "";
    public string ArtifactSha256 { get; init; } = "";
    public string PreparationId { get; init; } = "";
    public string CreationAuthorizationId { get; init; } = "";
    public string CreationAuthorizationSha256 { get; init; } = "";
    public string AcknowledgementId { get; init; } = "";
    public string VerificationClaimId { get; init; } = "";
    /// <summary>
    /// Unlike the terminal record, a claim's outcome starts as "claimed" unless set.
    /// </summary>
    public string Outcome { get; init; } = "claimed";
}
