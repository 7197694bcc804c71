namespace CodexWatchdog.Core;

/// <summary>
/// Step authorization message; string members default to empty and EvidenceIds to an empty array,
/// so an unset field reads as empty, never null.
/// </summary>
public sealed record LobsterStepAuthorization
{
    /// <summary>
    /// Protocol, box and message type default to fixed values, so a message built without them
    /// still carries this header.
    /// </summary>
    public string ProtocolVersion { get; init; } = "cwd.box.v3";

    public string BoxId { get; init; } = "cwd-treatment";

    public string MessageType { get; init; } = "step_authorization";

    public string TargetId { get; init; } = "";

    public string RoundId { get; init; } = "";

    public string PackageSha256 { get; init; } = "";

    public string AdjudicationId { get; init; } = "";

    public string AuthorizationId { get; init; } = "";

    public string AuthorizationSha256 { get; init; } = "";

    public string SituationId { get; init; } = "";

    public string SolutionId { get; init; } = "";

    public string ActionId { get; init; } = "";

    public string SafetyLevel { get; init; } = "";

    public IReadOnlyList<string> EvidenceIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// CreatedAt and ExpiresAt default to DateTimeOffset.MinValue when not set.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }

    public bool RequiresBackup { get; init; }

    public bool RequiresRollback { get; init; }
}

public sealed record LobsterStepActionResult(
    int Sequence,
    string SituationId,
    string SolutionId,
    string ActionId,
    string SafetyLevel,
    IReadOnlyList<string> EvidenceRefs,
    string Outcome,
    bool BackupRequired,
    string BackupId,
    string BackupState,
    bool RollbackRequired,
    string RollbackId,
    string RollbackState);

/// <summary>
/// Candidate defaults to null, so an evaluation can be built without one.
/// </summary>
public sealed record LobsterAuthorizationEvaluation(
    LobsterAuthorizationDisposition Disposition,
    string ReasonCode,
    LobsterStepAuthorization? Authorization,
    LobsterCandidateAction? Candidate = null);
