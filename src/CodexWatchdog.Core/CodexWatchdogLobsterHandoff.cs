/*
 * Defines immutable records for a handoff protocol: a snapshot holding every phase artifact at
 * once, an audit entry where each artifact is optional, and a description of a candidate action.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace CodexWatchdog.Core;

/// <summary>
/// Unlike the audit record, every artifact here is declared non-nullable, and there is no
/// verification-claim slot.
/// </summary>
public sealed record LobsterHandoffSnapshot(
    LobsterHandoffPrepareRequest PrepareRequest,
    LobsterHandoffPrepared Prepared,
    LobsterHandoffSuccessorCreateAuthorization CreationAuthorization,
    LobsterHandoffOneClickAuthorizationEvidence OneClickAuthorizationEvidence,
    LobsterHandoffSuccessorAcknowledgement Acknowledgement,
    LobsterHandoffVerificationTerminal VerificationTerminal);

public sealed record LobsterHandoffAuditRecord
{
    /// <summary>
    /// Defaults to 1 and the protocol tag to "cwd.handoff.v1", so entries built without setting
    /// them carry these values.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public DateTimeOffset CreatedAt { get; init; }
    public string ProtocolVersion { get; init; } = "cwd.handoff.v1";
    public string Phase { get; init; } = "";
    public string State { get; init; } = "";
    public string Outcome { get; init; } = "";
    /// <summary>
    /// Each artifact may be null, so one record can hold whichever parts a given phase has
    /// produced.
    /// </summary>
    public LobsterHandoffPrepareRequest? PrepareRequest { get; init; }
    public LobsterHandoffPrepared? Prepared { get; init; }
    public LobsterHandoffSuccessorCreateAuthorization? CreationAuthorization { get; init; }
    public LobsterHandoffOneClickAuthorizationEvidence? OneClickAuthorizationEvidence { get; init; }
    public LobsterHandoffSuccessorAcknowledgement? Acknowledgement { get; init; }
    public LobsterHandoffVerificationClaim? VerificationClaim { get; init; }
    public LobsterHandoffVerificationTerminal? VerificationTerminal { get; init; }
}

/// <summary>
/// Confirmation, backup and rollback needs are separate flags.
/// </summary>
public sealed record LobsterCandidateAction(
    string SolutionId,
    string ActionId,
    string SituationId,
    string SafetyLevel,
    bool RequiresOwnerConfirmation,
    bool RequiresBackup,
    bool RequiresRollback,
    IReadOnlyList<string> EvidenceIds,
    string AuthorizationState);
