/*
 * Immutable record of a verification's terminal state, repeating the claim's identifiers and
 * adding an observation time and the supporting evidence identifiers.
 */
namespace CodexWatchdog.Core;

public sealed record LobsterHandoffVerificationTerminal
{
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// ObservedAt is separate from CreatedAt, and both hold DateTimeOffset's default value when
    /// unset.
    /// </summary>
    public DateTimeOffset ObservedAt { get; init; }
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
    /// Outcome defaults to empty, so a terminal built without one carries no result.
    /// </summary>
    public string Outcome { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so an unset evidence list enumerates as empty instead of null.
    /// </summary>
    public IReadOnlyList<string> EvidenceIds { get; init; } = Array.Empty<string>();
}
