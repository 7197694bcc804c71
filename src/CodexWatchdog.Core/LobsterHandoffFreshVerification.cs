/*
 * Immutable record holding one observation of a handoff check, set through init-only properties:
 * evidence for three tasks, the artifact's identity and hash, status flags, an entrypoint
 * observation and the ids of the evidence used.
 */
namespace CodexWatchdog.Core;

public sealed record LobsterHandoffFreshVerification
{
    public bool EvidenceAvailable { get; init; }

    public bool IsFresh { get; init; }

    public DateTimeOffset ObservedAt { get; init; }

    /// <summary>
    /// Each task slot defaults to a placeholder built from false, empty strings, Unknown surface,
    /// Missing basis, a default timestamp and Missing quality, so a record built without it is
    /// never null.
    /// </summary>
    public LobsterHandoffExactTaskEvidence OriginalTask { get; init; } = new(
        false,
        "",
        ChatGptDesktopActivitySurface.Unknown,
        LobsterTargetIdentityBasis.Missing,
        "",
        "",
        default,
        FindingEvidenceQuality.Missing,
        "");

    public LobsterHandoffExactTaskEvidence RepairChannelTask { get; init; } = new(
        false,
        "",
        ChatGptDesktopActivitySurface.Unknown,
        LobsterTargetIdentityBasis.Missing,
        "",
        "",
        default,
        FindingEvidenceQuality.Missing,
        "");

    public LobsterHandoffExactTaskEvidence SuccessorTask { get; init; } = new(
        false,
        "",
        ChatGptDesktopActivitySurface.Unknown,
        LobsterTargetIdentityBasis.Missing,
        "",
        "",
        default,
        FindingEvidenceQuality.Missing,
        "");

    public string HandoffId { get; init; } = "";

    public string ArtifactId { get; init; } = "";

    public string ArtifactSha256 { get; init; } = "";

    public bool OriginalStillActive { get; init; }

    public bool SuccessorAcknowledgedExactArtifact { get; init; }

    public bool ArchiveAttempted { get; init; }

    /// <summary>
    /// Follows the same placeholder pattern as the task slots, with Missing quality.
    /// </summary>
    public LobsterHandoffEntrypointObservation EntrypointObservation { get; init; } = new(
        false,
        "",
        "",
        "",
        default,
        FindingEvidenceQuality.Missing,
        "");

    /// <summary>
    /// Defaults to the shared empty array rather than null.
    /// </summary>
    public IReadOnlyList<string> EvidenceIds { get; init; } = Array.Empty<string>();
}
